/*
 * Launches GarsaviaClientUtility.exe, found beside the loaded assembly, as a disconnected process.
 * It does so only after both files pass an Authenticode check and carry signing certificates with
 * the same thumbprint. GetDigitalSignatureCertificateThumbprint supplies those thumbprints,
 * QuoteArgument builds the command line, and a runner obtained from the factory starts the
 * process. Every failure, including a thumbprint mismatch, is caught and written to the Windows
 * application log and to the logger, so callers never see an exception.
 */
using ZenveLin.Abstract;
using GarsaviaSharedCode;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.InternalLibraries.DigitalSignatures;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZenveLin.Concrete
{
    public class ClientUtilityInvoker : IClientUtilityInvoker
    {
        /// <summary>
        /// Invoked once per launch; the runner it returns is used only for that launch.
        /// </summary>
        private readonly Func<IExternalProcessRunner> externalProcessRunnerFactory;
        private readonly ILoggerService loggerService;

        public ClientUtilityInvoker(Func<IExternalProcessRunner> externalProcessRunnerFactory, ILoggerService loggerService)
        {
            this.externalProcessRunnerFactory = externalProcessRunnerFactory;
            this.loggerService = loggerService;
        }

        // Important note: this method is called from within GINAUI.dll.  If this method creates threads instead of async tasks, then
        //   the spawned threads will hang or even crash GINAUI.dll and the UI will hang or just disappear.
        public void InvokeDisconnectedAsync(string command, params string[] args)
        {
            // Verification and launch share one try, so a SecurityException thrown below ends here
            // as log entries rather than propagating into the calling host.
            try
            {
                // before allowing GarsaviaClientUtility.exe to run, verify that it is unmodified & authentic

                var loadedAssemblyFilename = Utilities.GetAssemblyFileLocation(Assembly.GetExecutingAssembly());
                var loadedAssemblyDir = Path.GetDirectoryName(loadedAssemblyFilename);
                // The path is not checked for existence; a missing helper surfaces as a null
                // thumbprint and a refused launch.
                var clientUtilityFilename = Path.Combine(loadedAssemblyDir, "GarsaviaClientUtility.exe");

                var processRunner = this.externalProcessRunnerFactory.Invoke();

                // verify that the loaded .dll has a valid digital signature
                string loadedAssemblyThumbprint = GetDigitalSignatureCertificateThumbprint(loadedAssemblyFilename);

                // verify client utility .exe digital signature
                string clientUtilityThumbprint = GetDigitalSignatureCertificateThumbprint(clientUtilityFilename);

                // Both checks must pass: a null assembly thumbprint means the host assembly itself
                // failed verification, and string.Equals compares ordinally, so a helper
                // thumbprint that is null or differs by one character also stops the launch.
                if (loadedAssemblyThumbprint == null || !string.Equals(loadedAssemblyThumbprint, clientUtilityThumbprint))
                {
                    throw new SecurityException($"Cannot verify authenticity of binary: \"{clientUtilityFilename}\" Execution halted.");
                }

                var argsBuilder = new StringBuilder();
                argsBuilder.Append(command);
                // The command word is appended as is, while every argument is quoted and preceded
                // by one space, e.g. command dump with argument C:\Temp\a b.tmp gives: dump
                // "C:\Temp\a b.tmp".
                foreach (var arg in args) argsBuilder.Append(" " + QuoteArgument(arg));

                // CancellationToken.None means nothing can cancel this run, and
                // isDisconnectedProcess is passed as true.
                processRunner.Execute(clientUtilityFilename, argsBuilder.ToString(), CancellationToken.None, null, isDisconnectedProcess: true);
            }
            catch (Exception ex)
            {
                Utilities.WriteClientEventToWinAppLog($"Failed to invoke GarsaviaClientUtility.exe.\r\n\r\n{ex}", this.loggerService);
                this.loggerService.Error(LogEventCategory.Exception, LogEventFunctionalArea.ClientUtility, ex, $"Failed to invoke GarsaviaClientUtility.exe.\r\n\r\n{ex}");
            }
        }

        /// <summary>
        /// Quotes one argument for the Windows command-line convention: each run of backslashes
        /// before a double quote is doubled and the quote is escaped, and a trailing run of
        /// backslashes is doubled so it cannot escape the closing quote. Examples: say "hi" becomes
        /// "say \"hi\"", C:\dir\ becomes "C:\dir\\", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            var escaped = Regex.Replace(arg ?? string.Empty, @"(\\*)""", "$1$1\\\"");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Returns the thumbprint of the certificate in the file's Authenticode signature once
        /// CheckSignature has accepted the file, or null when the file is missing, unsigned or
        /// fails the check; the cause is logged rather than thrown.
        /// </summary>
        private string GetDigitalSignatureCertificateThumbprint(string binaryFilename)
        {
            try
            {
                string thumbprint;

                // Reading the certificate out of the signature does not validate the file, so the
                // separate CheckSignature call below is what rejects a file whose signature does
                // not verify; both certificate objects are disposed when the using blocks close.
                using (var certExtract = X509Certificate.CreateFromSignedFile(binaryFilename))
                using (var cert = new X509Certificate2(certExtract.Handle))
                {
                    thumbprint = cert.Thumbprint;

                    // ensure that the certificate is currently valid & matches
                    Authenticode.CheckSignatureResult sigCheck = Authenticode.CheckSignature(binaryFilename);
                    if (!sigCheck.Success)
                    {
                        throw new SecurityException($"Digital signature verification failed: {sigCheck.ErrorMessage ?? string.Empty} ({sigCheck.Result})");
                    }

                    this.loggerService.Debug(LogEventCategory.Exception, LogEventFunctionalArea.ClientUtility, $"Digital Signature OK: {binaryFilename}");
                }

                return thumbprint;
            }
            catch (Exception ex)
            {
                this.loggerService.Error(LogEventCategory.Exception, LogEventFunctionalArea.ClientUtility, ex, $"Error extracting digital signature certificate of {binaryFilename}: {ex.Message}");

                return null;
            }
        }
    }
}
