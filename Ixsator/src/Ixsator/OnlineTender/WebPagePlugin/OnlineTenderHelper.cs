/*
 * A COM-visible object that a browser plugin host creates for a web page. PluginInit wraps the
 * host's COM pointer in a ReflectionPluginHost and keeps it only when the page is on the tender
 * site. Every other public method except SelectCertificate first calls EnsureTenderSite, which
 * throws while that host is null. The file methods show Windows Forms dialogs, read or write UTF-8
 * text, and return strings or JSON to the page, or null on cancel or failure. UploadApproval
 * builds an inner zip of the approval files and attachments, signs it with a certificate from the
 * current user's store, wraps it with the certificate and signature in an outer zip, verifies that
 * zip, and uploads it asynchronously; it reports the outcome by running a JavaScript callback
 * through the host. Failures are logged and shown in a message box or passed to the callback, so
 * no public method throws to its caller.
 */
namespace Ixsator.OnlineTender.WebPagePlugin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Windows.Forms;

    using Ixsator.OnlineTender.Compression;
    using Ixsator.OnlineTender.Entities;
    using Ixsator.Practices.Pki;

    using NLog;
    using NLog.Config;

    /// <summary>
    /// The online tender helper.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ProgId("Ixsator.OnlineTenderHelper")]
    public class OnlineTenderHelper
    {
        /// <summary>
        /// The _plugin host.
        /// </summary>
        private ReflectionPluginHost _pluginHost;

        /// <summary>
        /// Set once in the static constructor, after any attempt to load a logging configuration,
        /// so the logger uses that configuration.
        /// </summary>
        private static readonly Logger Log;

        static OnlineTenderHelper()
        {
            // A configuration the process already has is kept; only when there is none is
            // nlog.config loaded from the folder of this assembly.
            if (LogManager.Configuration == null)
            {
                try
                {
                    var configFile = Path.Combine(
                        Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                        "nlog.config");
                    LogManager.Configuration = new XmlLoggingConfiguration(configFile);
                }
                catch (Exception ex)
                {
                    // A missing or broken config file is only written to the console, and the
                    // logger is still created, with no configuration.
                    Console.WriteLine(ex);
                }
            }

            Log = LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        ///     This mehtod is called by the Plugin system 
        /// </summary>
        /// <param name="hostIUnknownPtr">
        ///     A pointer to the host object adapter implemneted by the Plugin system 
        /// </param>
        public void PluginInit(long hostIUnknownPtr)
        {
            try
            {
                // initialize internal settings
                Log.Info("Initialized with {0}", hostIUnknownPtr);
                // The long is the host's raw IUnknown pointer, which ReflectionPluginHost turns
                // back into a COM object.
                this._pluginHost = new ReflectionPluginHost(hostIUnknownPtr);

                // ensure the user is on the tender site
                var location = new Uri(this._pluginHost.GetLocation());
                // A relative or malformed location throws in the Uri constructor and ends up in
                // the same catch as an off-site page.
                if (!IsTenderSite(location))
                {
                    Log.Warn("Unexpected exception loading plugin");
                    // The throw routes to the catch below, so an off-site page gets a message box
                    // instead of an error in the calling script.
                    throw new ApplicationException("Unexpected exception loading plugin");
                }
            }
            catch (Exception ex)
            {
                // without a host the plugin's methods refuse to work for this page
                this._pluginHost = null;
                this.ShowPluginError("PluginInit", ex);
            }
        }

        /// <summary>
        ///     When called, this method enables the plugin to perform cleanup procedures before shutting down
        /// </summary>
        public void PluginTerm()
        {
            try
            {
                // Releases the host COM object; if PluginInit never stored a host, this throws and
                // the catch only logs a warning.
                this._pluginHost.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to terminate plugin");
            }
        }

        /// <summary>
        /// Returns the serial number of a certificate the user picks from the personal store of the
        /// current user, or null when the page is off-site, nothing is returned by the prompt, or
        /// anything fails.
        /// </summary>
        public string SelectCertificate()
        {
            try
            {
                // The host's current location is read again here instead of calling
                // EnsureTenderSite, so a page that is no longer on the tender site gets null.
                var location = new Uri(this._pluginHost.GetLocation());
                if (!IsTenderSite(location))
                {
                    return null;
                }

                var cert = PkiUtils.PropmptForCertificate(StoreName.My, StoreLocation.CurrentUser);
                // UploadApproval later finds the same certificate again by this serial number in
                // the same store.
                return cert != null ? cert.SerialNumber : null;
            }
            catch (Exception ex)
            {
                this.ShowPluginError("SelectCertificate", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the text of a chosen draft file, or null when the dialog is cancelled or reading
        /// fails.
        /// </summary>
        public string LoadProposal()
        {
            try
            {
                this.EnsureTenderSite();
                var dlg = new OpenFileDialog
                              {
                                  CheckFileExists = true, 
                                  Filter = "Tender Files (*.tender)|*.tender|All Files (*.*)|*.*", 
                                  RestoreDirectory = true, 
                                  Multiselect = false, 
                                  SupportMultiDottedExtensions = true, 
                                  Title = "Load a Saved Tender Draft"
                              };
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // Read as UTF-8, the same encoding SaveDraft writes with.
                    return File.ReadAllText(dlg.FileName, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                this.ShowPluginError("LoadProposal", ex);
            }

            return null;
        }

        /// <summary>
        /// Writes the given JSON unchanged to the chosen file and returns its full path, or null on
        /// cancel or failure; the dialog adds .tender when no extension is typed and asks before
        /// overwriting.
        /// </summary>
        public string SaveDraft(string proposalJson)
        {
            try
            {
                this.EnsureTenderSite();
                var dlg = new SaveFileDialog
                              {
                                  DefaultExt = "tender", 
                                  AddExtension = true, 
                                  Filter = "Tender Files (*.tender)|*.tender|All Files (*.*)|*.*", 
                                  RestoreDirectory = true, 
                                  OverwritePrompt = true, 
                                  SupportMultiDottedExtensions = true, 
                                  ValidateNames = true, 
                                  Title = "Save a Tender Draft"
                              };
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    File.WriteAllText(dlg.FileName, proposalJson, Encoding.UTF8);

                    return dlg.FileName;
                }
            }
            catch (Exception ex)
            {
                this.ShowPluginError("SaveDraft", ex);
            }

            return null;
        }

        /// <summary>
        /// Updates the attachment infos.
        /// </summary>
        /// <param name="attachmentInfosJson">
        /// The attachment infos json.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public string UpdateAttachmentInfos(string attachmentInfosJson)
        {
            try
            {
                this.EnsureTenderSite();
                var serializer = new JavaScriptSerializer();
                var attachmentInfos =
                    serializer.Deserialize<AttachementInfo[]>(attachmentInfosJson);
                // Sizes are changed in place on the deserialized objects, so the JSON returned
                // holds the same entries with current sizes; a path that no longer exists gets -1.
                UpdateSizes(attachmentInfos);
                return serializer.Serialize(attachmentInfos);
            }
            catch (Exception ex)
            {
                this.ShowPluginError("UpdateAttachmentInfos", ex);
                return null;
            }
        }

        /// <summary>
        /// Lets the page pick one existing file with its own dialog title and filter, and returns
        /// it as AttachementInfo JSON with path and size, or null on cancel or failure; a filter
        /// string in the wrong format makes the Filter setter throw, which shows the error box.
        /// </summary>
        public string OpenFileDialog(string title, string filter)
        {
            try
            {
                this.EnsureTenderSite();
                var dlg = new OpenFileDialog
                              {
                                  CheckFileExists = true, 
                                  Filter = filter, 
                                  RestoreDirectory = true, 
                                  Multiselect = false, 
                                  SupportMultiDottedExtensions = true, 
                                  Title = title
                              };

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // Size is the file length in bytes at selection time; UpdateAttachmentInfos
                    // can refresh it later.
                    var attachment = new AttachementInfo { Path = dlg.FileName, Size = (new FileInfo(dlg.FileName)).Length };
                    return new JavaScriptSerializer().Serialize(attachment);
                }
            }
            catch (Exception ex)
            {
                this.ShowPluginError("OpenFileDialog", ex);
            }

            return null;
        }

        /// <summary>
        ///     Last stage of the approval process.
        ///     This method assembles the Data-xml and signed certification file and uploads them to the server.
        /// </summary>
        /// <param name="url">
        ///     Upload url 
        /// </param>
        /// <param name="method">
        ///     HTTP Method to use (PUT/POST)
        /// </param>
        /// <param name="approvalJson">
        ///     An ApprovalInfo javascript obejct serialzed to a string  
        /// </param>
        /// <param name="completedJsCallback">
        ///     The java-script function to invoke when done uploading 
        /// </param>
        public void UploadApproval(string url, string method, string certificateSerialNumber, string approvalJson, string completedJsCallback)
        {
            // Two levels of handling: failures up to the start of the upload go to the page
            // through the callback, and the outer catch shows a message box only for what escapes
            // that reporting.
            try
            {
                try
                {
                    X509Certificate2 certificate = null;
                    JavaScriptSerializer serializer;
                    ProposalInfo proposalInfo;
                    ApprovalInfo approvalInfo;
                    AbstainInfo abstainInfo;
                    byte[] externalZipBytes;
                    WebClient client;

                    this.EnsureTenderSite();
                    // With no serial number given, the user is prompted; still having none
                    // afterwards is reported to the callback as an ArgumentNullException.
                    if (string.IsNullOrEmpty(certificateSerialNumber))
                    {
                        certificateSerialNumber = this.SelectCertificate();
                    }

                    if (string.IsNullOrEmpty(certificateSerialNumber))
                    {
                        throw new ArgumentNullException("certificateSerialNumber");
                    }

                    // Searched in the same store that SelectCertificate prompts from.
                    certificate = PkiUtils.FindCertificate(certificateSerialNumber, StoreName.My, StoreLocation.CurrentUser);
                    if (certificate != null)
                    {
                        serializer = new JavaScriptSerializer();
                        approvalInfo = serializer.Deserialize<ApprovalInfo>(approvalJson);

                        proposalInfo = null;
                        abstainInfo = null;
                        // The approval carries its payload as a nested JSON string; any type other
                        // than ProposalApproval is read as an abstention, so exactly one of the
                        // two objects is set.
                        if (approvalInfo.Type == ApprovalType.ProposalApproval)
                        {
                            proposalInfo = serializer.Deserialize<ProposalInfo>(approvalInfo.Json);
                        }
                        else
                        {
                            abstainInfo = serializer.Deserialize<AbstainInfo>(approvalInfo.Json);
                        }

                        // The inner zip is signed and wrapped here, and the bytes are read back
                        // for verification before anything is sent.
                        externalZipBytes = CreateExteranlZip(approvalInfo, certificate, proposalInfo, abstainInfo);

                        // vaildty
                        ValidateZip(externalZipBytes);

                        // Every request this client creates gets the signing certificate as a TLS
                        // client certificate.
                        client = new WebClientEx(req => ((HttpWebRequest)req).ClientCertificates.Add(certificate));
                        // Runs when the asynchronous upload ends: the response body, read as
                        // UTF-8, must equal the approval Id. For Id "A17", a body "A17" reports
                        // success with "A17", while any other body is reported as an error whose
                        // message is that body.
                        client.UploadDataCompleted +=
                            (s, e) =>
                            {
                                if (e.Error == null)
                                {
                                    var responseId = Encoding.UTF8.GetString(e.Result);
                                    if (responseId != approvalInfo.Id)
                                    {
                                        this.RaiseJsCallback(completedJsCallback, new Exception(responseId));
                                    }
                                    else
                                    {
                                        this.RaiseJsCallback(completedJsCallback, approvalInfo.Id);
                                    }
                                }
                                else
                                {
                                    this.RaiseJsCallback(completedJsCallback, e.Error);
                                }
                            };
                        // The upload runs asynchronously, so this method returns before it
                        // finishes and the result reaches the page only through the callback;
                        // method is sent as the HTTP verb.
                        client.UploadDataAsync(new Uri(url), method, externalZipBytes);
                    }
                    else
                    {
                        Log.Warn("UploadApproval - Certificate not found");
                        // Goes to the inner catch, so the page's callback receives the error.
                        throw new Exception("Certificate not found.");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "UploadApproval");
                    // The page receives succeed false with the exception's message, stack and
                    // source.
                    this.RaiseJsCallback(completedJsCallback, ex);
                }
            }
            catch (Exception ex)
            {
                this.ShowPluginError("uploadUpproval", ex);
            }
        }

        /// <summary>
        ///     Tells whether the page is on the tender site: this machine, tender-portal.example or one of its sub-domains.
        /// </summary>
        private static bool IsTenderSite(Uri location)
        {
            // The leading dot lets the bare domain match and keeps look-alike hosts out:
            // "tender-portal.example" becomes ".tender-portal.example" and matches,
            // "a.tender-portal.example" matches, but "mytender-portal.example" becomes
            // ".mytender-portal.example" and does not.
            return location.IsLoopback
                   || ("." + location.Host).EndsWith(".tender-portal.example", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        ///     Throws unless PluginInit found the page on the tender site.
        /// </summary>
        private void EnsureTenderSite()
        {
            // The host is null when PluginInit was never called, failed, or found the page
            // off-site.
            if (this._pluginHost == null)
            {
                throw new InvalidOperationException("The plugin works on the tender site only");
            }
        }

        private static void ValidateZip(byte[] externalZipBytes)
        {
            // Opens the outer zip just built and checks the signature over internal.zip against
            // the included certificate, so a zip that does not verify is never uploaded.
            var files = CompressionUtils.ExtractZip(externalZipBytes);
            if (!PkiUtils.Verify(files["internal.zip"], files["signatory.sgn"], files["certificate.cer"]))
            {
                throw new Exception("unable to verify the signature");
            }
        }

        private static void UpdateSizes(IEnumerable<AttachementInfo> attachments)
        {
            foreach (var attachment in attachments)
            {
                var fi = new FileInfo(attachment.Path);
                // -1 marks an attachment whose file is gone; the entries are changed in place, not
                // copied.
                attachment.Size = fi.Exists ? fi.Length : -1;
            }
        }

        /// <summary>
        /// Calls the page function named completedJsCallback with one JSON object. For callback
        /// "onDone" and data "A17" the script is onDone({"succeed":true,"data":"A17"}), and an
        /// exception is reduced to its message, stack and source. Any failure here is only logged,
        /// so the page then never hears back.
        /// </summary>
        private void RaiseJsCallback(string completedJsCallback, object data)
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                var ex = data as Exception;
                var retData = new
                                  {
                                      succeed = ex == null,
                                      data = ex != null ? 
                                                new { message = ex.Message, stack = ex.StackTrace, source = ex.Source } : 
                                                data
                                  };

                var javaScript = string.Format("{0}({1})", completedJsCallback, serializer.Serialize(retData));
                this._pluginHost.ExecuteScript(javaScript);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RaiseJsCallback failure");
            }
        }

        /// <summary>
        /// Creates the exteranl zip.
        /// </summary>
        /// <param name="approvalInfo">
        /// The approval info.
        /// </param>
        /// <param name="certificate">
        /// The certificate.
        /// </param>
        /// <param name="proposalInfo">
        /// The proposal info.
        /// </param>
        /// <param name="abstainInfo">
        /// The abstain info.
        /// </param>
        /// <returns>
        /// The <see cref="byte[]"/>.
        /// </returns>
        public static byte[] CreateExteranlZip(
            ApprovalInfo approvalInfo, 
            X509Certificate2 certificate, 
            ProposalInfo proposalInfo = null, 
            AbstainInfo abstainInfo = null)
        {
            // Requires proposalInfo for a proposal approval and abstainInfo otherwise, or it
            // throws NullReferenceException. Example: Id "A17" and tender Id "T5" give
            // "A17_T5.zip".
            string zipName = string.Format(
                "{0}_{1}.zip", 
                approvalInfo.Id, 
                approvalInfo.Type == ApprovalType.ProposalApproval
                    ? proposalInfo.Tender.Header.Id
                    : abstainInfo.TenderId);

            // Only proposals carry attachments; an abstention's inner zip holds just the html, xml
            // and json entries.
            var internalZipBytes = CreateInternalZip(
                approvalInfo, approvalInfo.Type == ApprovalType.ProposalApproval ? proposalInfo.Attachments : null);

            // The signature covers these exact inner zip bytes, and ValidateZip checks it against
            // the same bytes taken back out of the outer zip.
            var signatoryBytes = PkiUtils.Sign(internalZipBytes, certificate);

            // Exports only the public certificate, without the private key.
            var certificateBytes = certificate.Export(X509ContentType.Cert);

            // ValidateZip reads these three entries back by their fixed names, so the names must
            // stay in step with it.
            var externalZipBytes = CompressionUtils.CreateZip(
                new Dictionary<string, byte[]>
                    {
                        { "certificate.cer", certificateBytes }, 
                        { "internal.zip", internalZipBytes }, 
                        { "signatory.sgn", signatoryBytes }
                    });

            if (Directory.Exists(@"d:\logs"))
                File.WriteAllBytes(
                    Path.Combine(@"d:\logs", zipName),
                    externalZipBytes
                    );

            return externalZipBytes;
        }

        private static bool CmpArray<T>(T[] a, T[] b)
        {
            Log.Info("a.Length = {0} b.Length = {1}",a.Length,b.Length);
            if (a.Length == b.Length)
            {
                for (var i = 0; i < a.Length; i++)
                {
                    if (!object.Equals(a[i], b[i]))
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates the internal zip.
        /// </summary>
        /// <param name="approvalInfo">
        /// The approval info.
        /// </param>
        /// <param name="attachments">
        /// The attachments.
        /// </param>
        /// <returns>
        /// The <see cref="byte[]"/>.
        /// </returns>
        private static byte[] CreateInternalZip(ApprovalInfo approvalInfo, IEnumerable<AttachementInfo> attachments)
        {
            // For Id "A17" the entries are FILEA17.html, FILEA17.xml and FILEA17.json.
            string fileName = string.Format("FILE{0}", approvalInfo.Id);

            var files = new Dictionary<string, byte[]>
                            {
                                {
                                    string.Format("{0}.html", fileName),
                                    Encoding.UTF8.GetBytes(approvalInfo.Html)
                                },
                                {
                                    string.Format("{0}.xml", fileName),
                                    Encoding.UTF8.GetBytes(approvalInfo.Xml)
                                },
                                {
                                    string.Format("{0}.json", fileName),
                                    Encoding.UTF8.GetBytes(approvalInfo.Json)
                                }
                            };

            // Entries are keyed by file name without the folder, so two attachments with the same
            // name, or one named like an approval entry, make Add throw ArgumentException and stop
            // the upload.
            if (attachments != null)
            {
                foreach (var attachmentInfo in attachments)
                {
                    // Attachments are read from disk at upload time, so the zip holds their
                    // current content, not what was there when they were picked.
                    files.Add(Path.GetFileName(attachmentInfo.Path), File.ReadAllBytes(attachmentInfo.Path));
                }
            }

            return CompressionUtils.CreateZip(files);
        }

        /// <summary>
        /// The show plugin error.
        /// </summary>
        /// <param name="method">
        /// The method.
        /// </param>
        /// <param name="ex">
        /// The ex.
        /// </param>
        private void ShowPluginError(string method, Exception ex)
        {
            // The error is logged first; the message box is modal and blocks until the user
            // dismisses it.
            Log.Error(ex, method);
            MessageBox.Show("Failed on: " + method + Environment.NewLine + ex.Message, "Error on client component");
        }
    }
}
