using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace Torritix.Client.Framework.AutoUpdate.Common
{
    public static class ExtensionUtils
    {
        public static string RemoveWhiteSpace(this string value)
        {
            return new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// True when the address uses https.
        /// </summary>
        public static bool IsSecure(this string url)
        {
            return url.StartsWith(Uri.UriSchemeHttps + Uri.SchemeDelimiter, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsValidUrl(this string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && !string.IsNullOrEmpty(uri.Host);
        }

        /// <summary>
        /// Appends a relative path to a CDN address. A file name at the end of the address is
        /// dropped; its query is kept.
        /// </summary>
        public static string Combine(this string cdnUri, string relativePath)
        {
            var builder = new UriBuilder(cdnUri);
            string path = builder.Path;
            int lastSlash = path.LastIndexOf('/');
            if (path.Substring(lastSlash + 1).Contains("."))
                path = path.Substring(0, lastSlash + 1);
            builder.Path = path.TrimEnd('/') + "/" + relativePath.Replace('\\', '/').TrimStart('/');
            return builder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Compares two paths without regard to case or trailing separators.
        /// </summary>
        public static bool IsEqualTo(this string path, string otherPath)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            return string.Equals(path?.TrimEnd(separators), otherPath?.TrimEnd(separators), StringComparison.OrdinalIgnoreCase);
        }

        public static byte[] ToByteArray<T>(this T value)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static T FromByteArray<T>(this byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        public static void AddRange<T>(this Queue<T> queue, IEnumerable<T> items)
        {
            foreach (var item in items)
                queue.Enqueue(item);
        }
    }
}
