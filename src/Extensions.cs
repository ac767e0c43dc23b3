/*
 * Fluent helpers for building HttpWebRequest calls to the portal and reading the replies as
 * strings, bytes or JSON objects through DataContractJsonSerializer. A typical chain sets headers
 * and timeouts, then WithContent writes the body, then one GetResponse* method sends it and reads
 * the reply. WithContent and the GetResponse* methods catch WebException, first turning DNS or
 * connect failures into PortalException, then parsing an error body as EntityValidationResult[] to
 * raise LoginFailedException or PortalException with the server's message; otherwise the original
 * WebException is rethrown. The save-to-file overloads also write the raw reply to disk and report
 * problems in MessageBox dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WeldeRia.MK.Portal.Exceptions;
using WeldeRia.MK.Portal.Model;

namespace WeldeRia.MK.Portal
{
    public static class Extensions
    {
        public static HttpWebRequest Accept(this HttpWebRequest request, string accept)
        {
            request.Accept = accept;
            return request;
        }

        /// <summary>
        /// Sends the request and returns only the status code, disposing the response unread.
        /// GetResponse throws WebException for error statuses, so those go through the error
        /// mapping below instead of being returned.
        /// </summary>
        public static HttpStatusCode GetResponseStatusCode(this HttpWebRequest request)
        {
            try
            {
                using (var response = request.GetResponse())
                {
                    if (response is HttpWebResponse webResponse)
                    {
                        return webResponse.StatusCode;
                    }
                    else
                    {
                        throw new Exception("No HTTP Web Response");
                    }
                }
            }
            catch (WebException e)
            {
                // Connection failures are checked first, then the error body; the bare throw
                // rethrows the original WebException with its stack when neither produced a
                // PortalException.
                ProcessWebExceptionStatus(e);
                ProcessWebException(e);
                throw;
            }
        }

        /// <summary>
        /// Sets a 20-minute (1,200,000 ms) timeout for both the connection and stream reads, keeps
        /// the connection alive, and sends the body in one piece without waiting for a 100-Continue
        /// reply. Call it before WithContent, because WithContent may lower the timeouts by payload
        /// size and a later call here would reset them to 20 minutes.
        /// </summary>
        public static HttpWebRequest SetTimeouts(this HttpWebRequest request)
        {
            request.KeepAlive = true;
            request.Timeout = 20 * 60 * 1000;
            request.ReadWriteTimeout = 20 * 60 * 1000;
            // ServicePoint is shared by requests to the same endpoint, so this setting reaches
            // them too.
            request.ServicePoint.Expect100Continue = false;
            request.SendChunked = false;
            return request;
        }

        /// <summary>
        /// Dla mniejszych payloadów wysyłanych przez internet ustawia timeout na krótszą wartość aby nie czekać bezsensownie jeżeli połączenie się zerwało albo internet leży.
        /// </summary>
        private static void SetTimeoutsByPayloadSize(this HttpWebRequest request, int byteLength)
        {
            if (byteLength <= 5 * 1024) // nie ruszaj tych mniejszych od 5KB, czyli większość
            {
                return;
            }

            // Counts 3 MB blocks, rounding up: 7 MB gives ceil(2.33) = 3 blocks, and anything from
            // just over 5 KB up to 3 MB gives 1.
            int numberOfChunks = Math.Max(1, (int)Math.Ceiling(byteLength / (3 * 1024 * 1024.0)));

            // Example: 3 blocks give 120000 + 2 * 30000 = 180000 ms; 16 blocks give 570000 ms;
            // from 17 blocks (over 48 MB) the result reaches the 600000 ms cap below.
            int calculatedTimeout = 120000 + (numberOfChunks - 1) * 30000; // 120 sekund bazowo dla faktur < 3MB i po 30s dla większych z paczek po 3MB
            calculatedTimeout = Math.Min(calculatedTimeout, 600000); // 10 minut więcej nie zaszkodzi

            // Overrides both timeouts, so for these larger bodies this replaces the 20-minute
            // value from SetTimeouts.
            request.Timeout = calculatedTimeout;
            request.ReadWriteTimeout = calculatedTimeout;
        }

        /// <summary>
        /// Returns the body as text. For an empty 201 Created reply it instead returns the h
        /// parameter of the Location header, 64 lowercase letters or digits; if the header does not
        /// match, the empty body is returned.
        /// </summary>
        public static string GetResponseString(this HttpWebRequest request)
        {
            try
            {
                using (var response = request.GetResponse())
                {
                    var responseString = ReadString(response);
                    if (response is HttpWebResponse httpResponse && string.IsNullOrEmpty(responseString) && httpResponse.StatusCode == HttpStatusCode.Created)
                    {
                        var match = Regex.Match(response.Headers["Location"] ?? "", "/api/b\\?h=(?<h>[a-z0-9]{64})");
                        if (match.Success)
                        {
                            return match.Groups["h"].Value;
                        }
                    }
                    return responseString;
                }
            }
            catch (WebException e)
            {
                ProcessWebExceptionStatus(e);
                ProcessWebException(e);
                throw;
            }
        }

        /// <summary>
        /// With processWebException false, DNS and connect failures are still mapped, but the error
        /// body is not read, so the caller gets the raw WebException for server errors.
        /// </summary>
        public static byte[] GetResponseBytes(this HttpWebRequest request, bool processWebException)
        {
            try
            {
                using (var response = request.GetResponse())
                {
                    return ReadBytes(response);
                }
            }
            catch (WebException e)
            {
                ProcessWebExceptionStatus(e);
                if (processWebException)
                {
                    ProcessWebException(e);
                }
                throw;
            }
        }

        /// <summary>
        /// Deserializes the JSON body into TResponse through ReadObject; error handling is the same
        /// as in GetResponseString.
        /// </summary>
        public static TResponse GetResponseObject<TResponse>(this HttpWebRequest request)
        {
            try
            {
                using (var response = request.GetResponse())
                {
                    return ReadObject<TResponse>(response);
                }
            }
            catch (WebException e)
            {
                ProcessWebExceptionStatus(e);
                ProcessWebException(e);
                throw;
            }
        }

        /// <summary>
        /// Headers.Add throws for restricted headers such as Content-Type or Accept, which have
        /// their own properties (see Accept and WithContent); call it before WithContent.
        /// </summary>
        public static HttpWebRequest WithHeader(this HttpWebRequest request, string name, string value)
        {
            request.Headers.Add(name, value);
            return request;
        }

        /// <summary>
        /// Writes the body at once; after GetRequestStream the headers can no longer be changed, so
        /// WithHeader, Accept and SetTimeouts come before this and a GetResponse* method after it.
        /// A null payload leaves the request with no body and no content type.
        /// </summary>
        public static HttpWebRequest WithContent(this HttpWebRequest request, string contentType, object payload)
        {
            try
            {
                if (payload != null)
                {
                    request.ContentType = contentType;
                    // ContentLength must be the encoded byte count, not the character count: a
                    // UTF-8 'ą' takes 2 bytes.
                    var contentBytes = GetContentBytes(payload);
                    request.SetTimeoutsByPayloadSize(contentBytes.Length);
                    request.ContentLength = contentBytes.Length;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(contentBytes, 0, contentBytes.Length);
                        stream.Close();
                    }
                }
                return request;
            }
            catch (WebException e)
            {
                ProcessWebExceptionStatus(e);
                ProcessWebException(e);
                throw;
            }
        }

        /// <summary>
        /// byte[] is sent as is, a string as UTF-8, and anything else as the JSON produced by
        /// WriteObject.
        /// </summary>
        private static byte[] GetContentBytes(object payload)
        {
            if (payload.GetType() == typeof(byte[]))
            {
                return payload as byte[];
            }
            
            string text = null;
            if (payload.GetType() == typeof(string))
            {
                text = payload as string;
            }
            else
            {
                text = WriteObject(payload);
            }
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// Only name-resolution and connect failures are mapped; the message adds a Polish hint to
        /// check the Internet connection. Other statuses return so the caller can examine the
        /// response.
        /// </summary>
        private static void ProcessWebExceptionStatus(WebException ex)
        {
            switch (ex.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    throw new PortalException($"{ex.Message}.\r\n\r\n Sprawdź połączenie z siecią Internet.");
                case WebExceptionStatus.ConnectFailure:
                    throw new PortalException($"{ex.Message}.\r\n\r\n Sprawdź połączenie z siecią Internet.");
            }
        }

        private static void ProcessWebException(WebException ex)
        {
            // Without a response (for example a timeout or DNS error) there is no body, so the
            // WebException is left for the caller to rethrow.
            if (ex.Response == null)
            {
                return;
            }

            var responseString = ReadString(ex.Response);
            if (!string.IsNullOrEmpty(responseString))
            {
                EntityValidationResult[] results = null;
                try
                {
                    // Bodies that are not a JSON array of validation results, such as HTML error
                    // pages or plain text, fail here and are ignored, so the caller rethrows the
                    // WebException.
                    results = ReadObject<EntityValidationResult[]>(responseString);
                }
                catch
                {
                    // ignored
                }
                // Only the first error of the first result is reported; the null-conditional steps
                // cover an empty array and a missing validationErrors field, which stays null
                // because the deserializer does not run the constructor.
                var validationError = results?.FirstOrDefault()?.ValidationErrors?.FirstOrDefault();
                if (validationError == null)
                {
                    return;
                }

                // The server code loginFailed becomes its own exception type so callers can catch
                // it separately.
                if (validationError.ErrorMessage == "loginFailed")
                {
                    throw new LoginFailedException();
                }
                throw new PortalException(validationError.ErrorMessage);
            }
        }

        /// <summary>
        /// Has no WebException mapping, so HTTP errors come out as the raw WebException. A non-null
        /// saveResponseToFile also writes the raw JSON to that path.
        /// </summary>
        public static T GetResponse<T>(this WebRequest request, string saveResponseToFile = null)
        {
            using (var response = request.GetResponse())
            {
                return ReadObject<T>(response, saveResponseToFile);
            }
        }

        public static T ReadObject<T>(this System.Net.Http.HttpResponseMessage httpResponseMessage)
        {
            // Result blocks the calling thread until the whole body has been read.
            return ReadObject<T>(httpResponseMessage.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Serializes by the runtime type from GetType(), not by T, so an object-typed payload from
        /// WithContent still writes its real fields. Dictionaries become plain JSON objects such as
        /// {"a":1} instead of key/value arrays.
        /// </summary>
        public static string WriteObject<T>(this T input)
        {
            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            };

            var serializer = new DataContractJsonSerializer(input.GetType(), settings);
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, input);
                // Rewinds the stream, which sits at its end after writing, so the reader starts at
                // the first byte.
                ms.Seek(0, SeekOrigin.Begin);
                using (var tr = new StreamReader(ms))
                {
                    return tr.ReadToEnd();
                }
            }
        }

        public static T ReadObject<T>(this string input)
        {
            // Encodes the text as UTF-16; DataContractJsonSerializer detects UTF-8 and UTF-16
            // input, so any string round-trips.
            using (var memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(input)))
            {
                return ReadObject<T>(memoryStream);
            }
        }

        public static T ReadObject<T>(this Stream stream)
        {
            // Dates are read in the yyyy-MM-ddTHH:mm:ssK form instead of the serializer's default
            // /Date(...)/ form; K accepts a Z or an offset such as +01:00.
            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true,
                DateTimeFormat = new DateTimeFormat("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")
            };
            return (T)new DataContractJsonSerializer(typeof(T), settings).ReadObject(stream);
        }

        public static T ReadObject<T>(this WebResponse response, string saveResponseToFile = null)
        {
            // Reads the whole body as text first, saving it if asked, then deserializes it, so a
            // saved file holds exactly what was parsed.
            var stringValue = ReadString(response, saveResponseToFile);
            return ReadObject<T>(stringValue);
        }

        /// <summary>
        /// A null response gives null. Reads all bytes, then optionally writes them to
        /// saveResponseToFile after creating its folder; a failed save only shows a warning dialog
        /// and the bytes are still returned. Anything else thrown in the try shows an error dialog,
        /// tries to write the data to C:\MK\Raporty under a tick-stamped name, and rethrows.
        /// </summary>
        public static byte[] ReadBytes(this WebResponse response, string saveResponseToFile = null)
        {
            if (response == null)
            {
                return null;
            }

            // Calls the private one-argument overload, which C# prefers over this one because it
            // needs no default for the optional parameter.
            var result = ReadBytes(response);
            try
            {
                if (saveResponseToFile != null)
                {
                    try
                    {
                        Directory.CreateDirectory(Directory.GetParent(saveResponseToFile).FullName);
                        File.WriteAllBytes(saveResponseToFile, result);
                    }
                    catch
                    {
                        MessageBox.Show($"Nie można zapisać pliku {saveResponseToFile}", "Niepowodzenie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                return result;
            }
            catch
            {
                MessageBox.Show($@"Wystąpił problem w trakcie odczytu danych. Raport zostanie zapisany w katalogu C:\MK\Raporty", "Niepowodzenie", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                try
                {
                    // DateTime.Now.Ticks gives each report its own name; the folder is not created
                    // here, so it must already exist for the write to succeed.
                    File.WriteAllBytes($@"C:\MK\Raporty\Portal-Error-{DateTime.Now.Ticks}.json", result);
                }
                catch
                {
                    MessageBox.Show($@"Nie można zapisać pliku do C:\MK\Raporty", "Niepowodzenie", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                throw;
            }
        }

        /// <summary>
        /// Text version of ReadBytes above, with the same save, dialog and report steps.
        /// </summary>
        public static string ReadString(this WebResponse response, string saveResponseToFile = null)
        {
            if (response == null)
            {
                return null;
            }

            var result = ReadString(response);
            try
            {
                if (saveResponseToFile != null)
                {
                    try
                    {
                        Directory.CreateDirectory(Directory.GetParent(saveResponseToFile).FullName);
                        File.WriteAllText(saveResponseToFile, result);
                    }
                    catch
                    {
                        MessageBox.Show($"Nie można zapisać pliku {saveResponseToFile}", "Niepowodzenie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                return result;
            }
            catch
            {
                MessageBox.Show($@"Wystąpił problem w trakcie odczytu danych. Raport zostanie zapisany w katalogu C:\MK\Raporty", "Niepowodzenie", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                try
                {
                    File.WriteAllText($@"C:\MK\Raporty\Portal-Error-{DateTime.Now.Ticks}.json", result);
                }
                catch
                {
                    MessageBox.Show($@"Nie można zapisać pliku do C:\MK\Raporty", "Niepowodzenie", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                throw;
            }
        }

        private static string ReadString(this WebResponse response)
        {
            if (response == null)
            {
                return null;
            }

            // StreamReader defaults to UTF-8 and honors a byte order mark; the charset the
            // response declares is not consulted.
            using (var responseStream = response.GetResponseStream())
            using (var reader = new StreamReader(responseStream))
            {
                return reader.ReadToEnd();
            }
        }

        private static byte[] ReadBytes(this WebResponse response)
        {
            if (response == null)
            {
                return null;
            }

            using (var responseStream = response.GetResponseStream())
            {
                return ReadBytes(responseStream);
            }
        }

        /// <summary>
        /// Buffers the whole remaining stream in memory; the source stream is not disposed here.
        /// </summary>
        public static byte[] ReadBytes(this Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Encodes the text as UTF-8 before Base64, so "ab" becomes "YWI=".
        /// </summary>
        public static string Base64Encode(this string plainText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }
    }
}
