/*
 * Command-line client that uploads binaries to a signing service over HTTPS and replaces each
 * local file with the signed copy. Main parses flags into static fields and then builds one
 * HttpClient whose handler carries any client certificates given. It then signs files one at a
 * time. SignAsync posts the bytes, polls GetSignStatusAsync once a second, and on success
 * downloads the result through GetBlobAsync. The first failed file ends the process with exit code
 * 1.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Pomelo.CodeSign.Requester
{
    class Program
    {
        /// <summary>
        /// Certificate paths from each -ca flag; each one is added to the handler's client
        /// certificates.
        /// </summary>
        static List<string> ca = new List<string>();
        static string certPath = null;
        static string certPwd = null;
        static string host = "https://signer.example";
        static int argIndex = 0;

        static HttpClient client;
        static WebRequestHandler handler;
        /// <summary>
        /// Raw certificate bytes from -cb, used only when no -c path was given.
        /// </summary>
        static byte[] certBytes;
        readonly static ILog log = new ConsoleLog();
        static bool debug = false;

        /// <summary>
        /// Returns the next argument and advances the index, or null once all are consumed. With
        /// three args, index 3 gives 3+1 &gt; 3 and so returns null.
        /// </summary>
        static string Next(string[] args)
        {
            if (argIndex + 1 > args.Count())
            {
                return null;
            }
            return args[argIndex++];
        }

        static void Main(string[] args)
        {
            string arg;
            List<string> files = new List<string>();
            while ((arg = Next(args)) != null)
            {
                if (arg == "-f")
                {
                    files.Add(Next(args));
                }
                else if (arg == "-d")
                {
                    var directory = Next(args);
                    // Collects .dll and .exe files from the whole directory tree. Union drops any
                    // path returned twice.
                    foreach (var file in Directory.EnumerateFiles(directory, "*.dll", SearchOption.AllDirectories).Union(
                        Directory.EnumerateFiles(directory, "*.exe", SearchOption.AllDirectories)))
                    {
                        files.Add(file);
                    }
                }
                else if (arg == "-h")
                {
                    host = Next(args);
                }
                else if (arg == "-c")
                {
                    certPath = Next(args);
                }
                else if (arg == "-cb")
                {
                    certBytes = Convert.FromBase64String(Next(args));
                }
                else if (arg == "-cp")
                {
                    certPwd = Next(args);
                }
                else if (arg == "-ca")
                {
                    ca.Add(Next(args));
                }
                else if (arg == "-debug")
                {
                    debug = true;
                }
                else
                {
                    // Any unrecognised argument stops the program with exit code 1 before anything
                    // is uploaded.
                    log.Error("Invalid argument: {0}", arg);
                    Environment.Exit(1);
                }
            }

            if (client == null)
            {
                // Forces TLS 1.2 for the whole process before the first connection is made.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                handler = new WebRequestHandler();



                if (ca.Count > 0)
                {
                    foreach (var caPath in ca)
                    {
                        handler.ClientCertificates.Add(new X509Certificate(caPath));
                    }
                }

                // A -c path takes precedence over -cb bytes, and the password is passed only when
                // it is non-empty.
                if (!string.IsNullOrEmpty(certPath))
                {
                    if (string.IsNullOrEmpty(certPwd))
                    {
                        handler.ClientCertificates.Add(new X509Certificate(certPath));
                    }
                    else
                    {
                        handler.ClientCertificates.Add(new X509Certificate(certPath, certPwd));
                    }
                }
                else if (certBytes != null)
                {
                    if (string.IsNullOrEmpty(certPwd))
                    {
                        handler.ClientCertificates.Add(new X509Certificate(certBytes));
                    }
                    else
                    {
                        handler.ClientCertificates.Add(new X509Certificate(certBytes, certPwd));
                    }
                }


                client = new HttpClient(handler) { BaseAddress = new Uri(host) };


            }



            // Files are signed one after another, and .Result blocks until each finishes. The
            // first failure exits with code 1 and leaves the remaining files unsigned.
            foreach (var file in files)
            {
                if (!SignAsync(file).Result)
                {
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Uploads one file, waits for the server to finish signing, and overwrites the file with
        /// the signed bytes. Returns false on an upload, status or download failure, or on timeout.
        /// </summary>
        private static async Task<bool> SignAsync(string file)
        {
            log.Info("Start sign {0}...", file);

            // The whole file is read into memory, and Newtonsoft writes the byte array as a Base64
            // string inside the JSON body.
            var res = await client.PostAsync("/api/v1/binary", new StringContent(JsonConvert.SerializeObject(new PostBinaryRequest
            {
                Blob = File.ReadAllBytes(file),
                CreatedTime = DateTime.Now,
                Error = null,
                FileName = Path.GetFileName(file),
                Status = SignStatus.Pending,
                Type = BinaryType.Single
            }), System.Text.Encoding.UTF8, "application/json"));

            var json = await res.Content.ReadAsStringAsync();

            // On rejection it logs the status code and the number of client certificates, then
            // prints the raw response body.
            if (!res.IsSuccessStatusCode)
            {
                log.Error($"Upload binary failed, certificate={handler.ClientCertificates.Count}, status code={res.StatusCode}");
                Console.WriteLine(json);
                return false;
            }

            var result = JsonConvert.DeserializeObject<ApiResult<PostBinaryResponse>>(json);


            // The server-assigned ID keys every later status and download request.
            var id = result.data.Id;

            log.Info($"Binary uploaded, pending signing, ID={id}");

            // Pre-decrement allows 60 passes, with retryLeft going from 59 down to 0. At one
            // second per pending pass, that is about a minute before the timeout.
            var retryLeft = 60;
            while (--retryLeft >= 0)
            {
                _ = client.GetAsync("/api/v1/");

                SignStatus status = await GetSignStatusAsync(id);

                if (new[] { SignStatus.Pending, SignStatus.Signing }.Contains(status))
                {
                    await Task.Delay(1000);
                    continue;
                }

                if (status == SignStatus.Signed)
                {
                    var blob = await GetBlobAsync(id);

                    if (blob == null)
                    {
                        log.Error("{0} has been signed failed. (Download failed)", file);
                        return false;
                    }

                    File.WriteAllBytes(file, blob);

                    log.Info("{0} has been signed successfully.", file);

                    return true;
                }

                // Any other status ends this file without further retries, including the Error
                // that a failed status request produces.
                log.Error("{0} has been signed failed. (Server returned error result)", file);

                return false;
            }

            log.Error("{0} has been signed failed. (Time out)", file);
            return false;
        }

        /// <summary>
        /// Fetches the job's status. A non-success HTTP response becomes SignStatus.Error, which
        /// SignAsync treats as a final failure.
        /// </summary>
        private static async Task<SignStatus> GetSignStatusAsync(Guid id)
        {
            var res = await client.GetAsync($"/api/v1/binary/{id}");

            if (!res.IsSuccessStatusCode)
            {
                return SignStatus.Error;
            }

            var result = JsonConvert.DeserializeObject<ApiResult<GetBinaryResponse>>(await res.Content.ReadAsStringAsync());

            return result.data.Status;
        }

        /// <summary>
        /// Downloads the signed bytes, or returns null on a non-success response, which SignAsync
        /// reports as a download failure.
        /// </summary>
        private static async Task<byte[]> GetBlobAsync(Guid id)
        {
            var res = await client.GetAsync($"/api/v1/binary/{id}/blob");

            if (!res.IsSuccessStatusCode)
            {
                return null;
            }

            return await res.Content.ReadAsByteArrayAsync();
        }
    }
}
