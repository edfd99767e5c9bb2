// Stand-in for the tender portal's upload endpoint, which can't be had here. It does the receiving
// side's work on what the plug-in's UploadApproval sends: opens the external zip, checks the signature
// of internal.zip against certificate.cer, and answers the approval id read from the FILE<id>.* names in
// internal.zip, or an error text.
namespace TenderPortal
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;

    using Ixsator.OnlineTender.Compression;
    using Ixsator.Practices.Pki;

    public static class Program
    {
        /// <summary>
        ///     Usage: TenderPortal.exe PREFIX, e.g. http://127.0.0.1:8765/
        /// </summary>
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                string answer;
                if (context.Request.HttpMethod != "PUT" && context.Request.HttpMethod != "POST")
                {
                    context.Response.StatusCode = 405;
                    answer = "Only PUT and POST are served.";
                }
                else
                {
                    var upload = new MemoryStream();
                    context.Request.InputStream.CopyTo(upload);
                    try
                    {
                        answer = Receive(upload.ToArray());
                    }
                    catch (Exception ex)
                    {
                        answer = "Unreadable upload: " + ex.Message;
                    }
                }

                Console.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.Url, answer);
                var bytes = Encoding.UTF8.GetBytes(answer);
                try
                {
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (IOException ex)
                {
                    Console.WriteLine("The client left: " + ex.Message);
                }
            }
        }

        /// <summary>
        ///     The approval id of a valid upload, else the error text.
        /// </summary>
        private static string Receive(byte[] externalZip)
        {
            var parts = CompressionUtils.ExtractZip(externalZip);
            var missing = new[] { "certificate.cer", "internal.zip", "signatory.sgn" }.FirstOrDefault(p => !parts.ContainsKey(p));
            if (missing != null)
            {
                return "Missing " + missing;
            }

            if (!PkiUtils.Verify(parts["internal.zip"], parts["signatory.sgn"], parts["certificate.cer"]))
            {
                return "The signature of internal.zip does not verify.";
            }

            var names = CompressionUtils.ExtractZip(parts["internal.zip"]).Keys.ToList();
            var ids = names.Where(n => n.StartsWith("FILE")).Select(n => Path.GetFileNameWithoutExtension(n).Substring(4)).Distinct().ToList();
            if (ids.Count != 1 || new[] { ".html", ".xml", ".json" }.Any(e => !names.Contains("FILE" + ids[0] + e)))
            {
                return "internal.zip must hold FILE<id>.html, .xml and .json for one id.";
            }

            return ids[0];
        }
    }
}
