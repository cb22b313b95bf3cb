/*
 * Fluent helpers append a product, release or installable to its parent's list and return the
 * added item, so a manifest can be built in nested calls; each needs the parent's list to be
 * non-null.
 */
namespace Torritix.Client.Framework.AutoUpdate
{
    internal static class ManifestExtensions
    {
        public static Manifest.Product AddProduct(this Manifest manifest, Manifest.Product product)
        {
            manifest.Products.Add(product);
            return product;
        }

        public static Manifest.Release AddRelease(this Manifest.Product product, Manifest.Release release)
        {
            product.Releases.Add(release);
            return release;
        }

        public static Manifest.InstallableItem AddInstallable(this Manifest.Release release, Manifest.InstallableItem installable)
        {
            release.Installables.Add(installable);
            return installable;
        }
    }
}
