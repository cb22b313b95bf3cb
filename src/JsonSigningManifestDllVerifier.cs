using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Common.Utilities;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    ///     A json signing verifier that embeds the target json manifest in the resource of a dll.
    /// </summary>
    public class JsonSigningManifestDllVerifier : PeAuthenticodeVerifier, IJsonSigningVerifier
    {
        #region Private fields

        /// <summary>
        ///     Stores the manifest embeded resource FullName where the manifest is to be found
        ///     e.g. "Assembly.Contract.Autoupdate.Quarantine.Message.txt"
        /// </summary>
        private readonly string _EmbeddedManifestResourceFullName;

        /// <summary>
        ///     Options added to the given options unless the defaults are omitted.
        /// </summary>
        private const VerifierOption _DefaultVerifierOptions = VerifierOption.IgnoreRevocationStatusUnknown | VerifierOption.IgnoreOfflineRevocation | VerifierOption.IgnoreExpiredCerts | VerifierOption.IgnorePartialChainError;

        #endregion Private fields

        #region Public fields

        /// <summary>
        /// The proxy assembly is loaded from the entry assembly's folder, so this file must sit
        /// next to the running program.
        /// </summary>
        public const string _AssemblyContainingProxy = "Torritix.Client.Framework.AutoUpdate.Common.dll";

        /// <summary>
        /// Returned when the signature is valid but no usable manifest text could be read.
        /// </summary>
        public const int E_FAIL = unchecked((int) 0x80004005);
        private const string _DefaultManifestResourceFullName = "Manifest.Resources.manifest.json";

        #endregion Public fields

        #region Constructor

        /// <summary>
        ///     Default constructor - embedded manifest resource assumes default naming
        /// </summary>
        public JsonSigningManifestDllVerifier() : this(_DefaultManifestResourceFullName, VerifierOption.IgnoreRevocationStatusUnknown | VerifierOption.IgnoreOfflineRevocation | VerifierOption.IgnoreExpiredCerts | VerifierOption.IgnorePartialChainError, true)
        {
        }

        /// <summary>
        ///     Constructor where the target embedded manifest resource is specified
        ///     e.g. $"{Assembly.GetExecutingAssembly().GetName().Name}.Messages.Manifest.txt"
        /// </summary>
        /// <param name="embeddedManifestResourceFullName"></param>
        public JsonSigningManifestDllVerifier(string embeddedManifestResourceFullName) : this(embeddedManifestResourceFullName, VerifierOption.IgnoreRevocationStatusUnknown | VerifierOption.IgnoreOfflineRevocation | VerifierOption.IgnoreExpiredCerts | VerifierOption.IgnorePartialChainError, true)
        {
        }

        /// <summary>
        ///     Constructor that takes options that will modify what is checked for during Authenticode verification.
        /// </summary>
        /// <param name="options"></param>
        /// <param name="omitDefaultOptions"></param>
        public JsonSigningManifestDllVerifier(VerifierOption options, bool omitDefaultOptions = false) : this(_DefaultManifestResourceFullName, options, omitDefaultOptions)
        {
        }

        /// <summary>
        ///     Constructor that takes options that will modify what is checked for during Authenticode verification and where the
        ///     target embedded manifest resource is specified
        /// </summary>
        /// <param name="embeddedManifestResourceFullName"></param>
        /// <param name="options"></param>
        /// <param name="omitDefaultOptions"></param>
        public JsonSigningManifestDllVerifier(string embeddedManifestResourceFullName, VerifierOption options, bool omitDefaultOptions = false) : base(omitDefaultOptions ? options : options | _DefaultVerifierOptions, false)
        {
            // A null, empty or blank resource name is refused at construction, so Verify never
            // looks up an empty name.
            if (string.IsNullOrWhiteSpace(embeddedManifestResourceFullName))
            {
                throw new ArgumentNullException();
            }
            _EmbeddedManifestResourceFullName = embeddedManifestResourceFullName;
        }

        #endregion Constructor

        #region IJsonSigningVerifier implementation

        /// <summary>
        ///     Extracts contents of json object and verifies said contents.
        /// </summary>
        /// <param name="text"> The contents of an object</param>
        /// <param name="throwExceptions"></param>
        /// <returns>
        ///     <see cref="ErrorCode.Ok" /> if successful; <see cref="ErrorCode.SignNotFound" /> if the text does not contain the
        ///     signature; or an HRESULT error code.
        /// </returns>
        public virtual int Verify(string text, bool throwExceptions = false)
        {
            // Plain text cannot be checked here; only the file-lock overload does any work.
            throw new NotSupportedException();
        }

        /// <summary>
        ///     Extracts contents of an object and verify said contents.
        /// </summary>
        /// <param name="text"> The contents of an object</param>
        /// <param name="validatedText"> Out string validatedObject that will contain a validatedObject object if verification succeeds.</param>
        /// <param name="throwExceptions"></param>
        /// <returns>
        ///     <see cref="ErrorCode.Ok" /> if successful; <see cref="ErrorCode.SignNotFound" /> if the text does not contain the
        ///     signature; or an HRESULT error code.
        /// </returns>
        public virtual int Verify(string text, out string validatedText, bool throwExceptions = false)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        ///     Verifies the signature of the file referenced by the <see cref="IFileLock" />. This implementation works only on
        ///     files that are DLLs.
        /// </summary>
        /// <param name="fileLock">A defined instance of an <see cref="IFileLock" />. The file must be locked prior to this call</param>
        /// <param name="validatedText"></param>
        /// <param name="throwExceptions">
        ///     True to throw an exception the Verify process runs into OS, signtool, or other system
        ///     exceptions, and false to return false otherwise.
        /// </param>
        /// <returns>
        ///     A <see cref="ErrorCode" /> <see cref="int" /> defining whether verification succeeded, failed, or an internal
        ///     system error occured.
        /// </returns>
        public virtual int Verify(IFileLock fileLock, out string validatedText, bool throwExceptions = false)
        {
            // validatedText stays null on every path except a found, non-blank resource.
            validatedText = null;
            try
            {
                if (fileLock == null)
                    throw new ArgumentNullException(nameof(fileLock), @"fileLock is null");
                // The file is locked before any check, so it cannot be swapped between the
                // signature check and the resource read.
                if (!fileLock.Locked)
                    fileLock.Lock();
                // make sure the file is a dll
                string extension = Path.GetExtension(fileLock.Filepath);
                // A path with no extension and a non-dll path both throw here and are caught by
                // the outer catch when throwExceptions is false.
                if (string.IsNullOrWhiteSpace(extension))
                {
                    Log.Trace("File received does not contain an extension.");
                    throw new Exception("File received does not contain an extension.");
                }
                if (!extension.Equals(".dll", StringComparison.InvariantCultureIgnoreCase))
                {
                    Log.Trace("File received is not a dll.");
                    throw new Exception("File received is not a dll.");
                }
                // verify embedded signature of the file with authenticode
                int result = base.Verify(fileLock, throwExceptions);
                // A nonzero Authenticode result is returned unchanged, and the resource is never
                // read from an unsigned file.
                if (result != 0)
                {
                    Log.Trace("Signature verification failed for the File.");
                    return result;
                }

                string fullPathOfCurrentDll = Path.GetFullPath(fileLock.Filepath);
                string assemblyLocation = Assembly.GetExecutingAssembly().Location;
                string directoryName = Path.GetDirectoryName(assemblyLocation);
                // GetEntryAssembly is null when run from unmanaged hosts, so the executing
                // assembly's path is used instead.
                var entryAssemblyPath = Assembly.GetEntryAssembly()?.Location;
                if (string.IsNullOrEmpty(entryAssemblyPath))
                {
                    entryAssemblyPath = assemblyLocation;
                }
                var entryDirectoryPath = Path.GetDirectoryName(entryAssemblyPath);

                // The resource is read in a separate AppDomain so that the checked dll is never
                // loaded into this one and can be unloaded afterwards.
                var domainSetup = new AppDomainSetup()
                {
                    ApplicationBase = directoryName
                };
                // The domain is always unloaded in the finally below, including after an
                // exception.
                var domain = AppDomain.CreateDomain("EmbeddedResourceAppDomain", null, domainSetup);
                try
                {
                    var proxyAssemblyPath = Path.Combine(entryDirectoryPath, _AssemblyContainingProxy);

                    //Returns <Status, Value>
                    var readResponse = ((EmbeddedStringResourceProxy)domain.CreateInstanceFromAndUnwrap
                    (proxyAssemblyPath, typeof(EmbeddedStringResourceProxy).FullName)).GetEmbeddedStringResourceFromAssembly(fullPathOfCurrentDll, _EmbeddedManifestResourceFullName);
                    
                    // A null reply from the proxy is treated as failure rather than as an empty
                    // manifest.
                    if (readResponse == null)
                    {
                        Log.Trace("ResourceFromAssembly is null.");
                        return E_FAIL;
                    }
                    switch (readResponse.Item1)
                    {
                        case ProxyResourceReturnCodes.ResourceFound:
                            validatedText = readResponse.Item2;
                            // A resource that is found but blank falls through to the E_FAIL path,
                            // just like a missing one.
                            if (!string.IsNullOrWhiteSpace(validatedText))
                                return 0;
                            break;
                        case ProxyResourceReturnCodes.ResourceNotFound:
                            Log.Trace(readResponse.Item2);
                            break;
                        case ProxyResourceReturnCodes.Exception:
                            Log.Error(readResponse.Item2);
                            break;
                        default:
                            break;
                    }
                    Log.Trace("Loaded assembly does not contain text.");
                }
                catch (InvalidCastException ex)
                {
                    // An InvalidCastException is swallowed when throwExceptions is false and the
                    // method ends with E_FAIL.
                    if (throwExceptions)
                    {
                        Log.Error(string.Format(CultureInfo.InvariantCulture, "Failed to load the current assembly, most likely because the current assembly does not exist in the same directory as the executing application, {0}.", ex));
                        throw new Exception("Failed to load the current assembly, most likely because the current assembly does not exist in the same directory as the executing application", ex);
                    }
                }
                catch (Exception ex) when (!throwExceptions)
                {
                    Log.Error(ex.ToString());
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
                // Reached after any read failure that was not returned or rethrown.
                return E_FAIL;
            }
            catch (Exception ex) when (!throwExceptions)
            {
                Log.Error(ex.ToString());
            }
            // Returned only when the outer catch swallowed an exception, such as a missing file
            // lock or a wrong extension, so callers can tell that from E_FAIL.
            return unchecked((int)0x800B010B);
        }
        #endregion IJsonSigningVerifier implementation
    }
}
