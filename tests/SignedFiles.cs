/*
 * Builds, in a fresh temp folder, a two-level certificate chain, DLLs carrying a JSON manifest
 * resource, and Authenticode-signed copies of them. The constructor creates the root and a leaf
 * issued by it. Sign reuses leaf.pem and leaf.key from that folder, so it depends on the
 * constructor having run, and Dispose deletes the folder with everything in it. Run starts each
 * tool with the folder as working directory, which is why bare file names work in the arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    /// <summary>
    /// A test root and code-signing certificate made with openssl, manifest DLLs made with
    /// Reflection.Emit, and signing with osslsigncode.
    /// </summary>
    internal sealed class SignedFiles : IDisposable
    {
        public SignedFiles()
        {
            Folder = Path.Combine(Path.GetTempPath(), "au-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Extension file passed when the leaf is issued below, giving it the codeSigning
            // extended key usage.
            File.WriteAllText(Path.Combine(Folder, "ext"), "extendedKeyUsage=codeSigning\n");
            // Self-signed root marked as a critical CA with certificate-signing usage, valid for
            // two days; -nodes leaves its key without a passphrase.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -subj /CN=TestRoot -days 2 -addext basicConstraints=critical,CA:TRUE -addext keyUsage=keyCertSign");
            Run("openssl", "req -newkey rsa:2048 -nodes -keyout leaf.key -out leaf.csr -subj /CN=TestSigner");
            // -CAcreateserial writes a serial-number file beside ca.pem, which is required the
            // first time the root issues a certificate.
            Run("openssl", "x509 -req -in leaf.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out leaf.pem -days 2 -extfile ext");
        }

        public string Folder { get; }

        public string RootsFile => Path.Combine(Folder, "ca.pem");

        /// <summary>
        /// Writes a DLL whose embedded resource Manifest.Resources.manifest.json holds the text.
        /// </summary>
        public string ManifestDll(string name, string json)
        {
            // Each call defines a new dynamic assembly in the current AppDomain, so the GUID keeps
            // names distinct when the same name is used more than once.
            var assemblyName = new AssemblyName(name + Guid.NewGuid().ToString("N"));
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Save, Folder);
            var module = builder.DefineDynamicModule(assemblyName.Name, name + ".dll");
            module.DefineManifestResource("Manifest.Resources.manifest.json", new MemoryStream(Encoding.UTF8.GetBytes(json)), ResourceAttributes.Public);
            // Save writes into the folder passed to DefineDynamicAssembly, under the module's file
            // name, which is the path returned.
            builder.Save(name + ".dll");
            return Path.Combine(Folder, name + ".dll");
        }

        public string Sign(string path, string signedName)
        {
            string signedPath = Path.Combine(Folder, signedName);
            // The paths are absolute and quoted, so a temp folder containing spaces still reaches
            // the tool as one argument.
            Run("osslsigncode", $"sign -certs leaf.pem -key leaf.key -in \"{path}\" -out \"{signedPath}\"");
            return signedPath;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        private void Run(string program, string arguments)
        {
            var startInfo = new ProcessStartInfo(program, arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(startInfo))
            {
                // Standard output is read asynchronously while standard error is read to the end,
                // so a tool filling one pipe cannot stall while the other is drained.
                var output = process.StandardOutput.ReadToEndAsync();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit throws with both outputs, so a setup failure shows up as the
                // test's failure message.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{program} {arguments} failed: {output.Result}{error}");
            }
        }
    }
}
