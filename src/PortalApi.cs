/*
 * Wraps an HTTP service under a base address plus /api/, keeping a bearer token that one of three
 * login calls obtains and stores. A login call sets Environment, which picks the base address,
 * posts credentials and stores the returned token. Every later call goes through CreateRequest,
 * which builds the URL, adds query parameters through MakeQuery and the registered formatters, and
 * attaches the token while one is held. List reads fetch numbered pages until an empty page comes
 * back, concatenate them and can save the text to a file. Patch calls turn a 404 into a result
 * instead of an exception, while the archive calls turn 400 bodies into results or exceptions; a
 * login call must come first, since only it sets the base address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using WeldeRia.MK.Portal.Exceptions;
using WeldeRia.MK.Portal.Formatters;
using WeldeRia.MK.Portal.Model;

namespace WeldeRia.MK.Portal
{
	public class PortalApi : IPortalApi
	{
		public PortalApi()
		{
			// SecurityProtocol is a process-wide ServicePointManager setting, so building any
			// instance limits every HttpWebRequest in the process to TLS 1.2, not just this
			// client's requests.
			ServicePointManager.SecurityProtocol =
				SecurityProtocolType.Tls12;
			// MakeQuery asks this collection for a formatter for every query item, and
			// QueryParameter is the one type registered here, through a factory delegate.
			Formatters = new FormattersCollection();
			Formatters.Add(typeof(QueryParameter), () => new QueryParameterFormatter());
		}

		private FormattersCollection Formatters { get; set; }

		/// <summary>
		/// Write-only, and the only place Url is assigned: Live picks the live host and the other
		/// five values share a local host; an undefined enum value throws before Url changes.
		/// </summary>
		private Environment Environment
		{
			set
			{
				switch (value)
				{
					case Environment.Live:
						Url = "https://service.example";
						break;
					case Environment.Test:
					case Environment.Staging:
					case Environment.Integration:
					case Environment.Development:
					case Environment.Local:
						Url = "http://localhost:55557";
						break;
					default:
						throw new ArgumentOutOfRangeException("environment");
				}
			}
		}

		/// <summary>
		/// Base address that CreateRequest puts before /api/; it stays null until a login call
		/// assigns Environment.
		/// </summary>
		private string Url { get; set; }

		/// <summary>
		/// Shared by every request CreateRequest builds; while it is null or empty, requests go out
		/// with no Authorization header.
		/// </summary>
		private string authenticationToken;

		public bool LoginWithDataSharingKey(Environment environment, string companyNip, string sharingKey, string nip, string signature)
		{
			// nulowanie authenticationToken
			authenticationToken = null;

			// This must come before the request is built because CreateRequest reads Url; clearing
			// the token first means a failed login leaves the client unauthenticated rather than
			// on the previous session.
			Environment = environment;

			var loginRequest = new DataSharingKeyAuthenticationRequest
			{
				CompanyNip = companyNip,
				Key = sharingKey,
				Nip = nip,
				Signature = signature
			};

			try
			{
				// The whole response body is taken as the token.
				string newAuthenticationToken = CreateRequest("authentication-tokens/from-data-sharing-key", "POST")
					.WithContent("application/json", loginRequest)
					.GetResponseString();

				// Validation runs before assignment, so a malformed body never becomes the stored
				// token.
				ValidateToken(newAuthenticationToken);

				// ustawienie authenticationToken
				authenticationToken = newAuthenticationToken;

				return true;
			}
			catch (LoginFailedException)
			{
				// Only LoginFailedException becomes false; exceptions of other types propagate
				// with the token still null.
				return false;
			}
		}

		public bool LoginWithLicence(Environment environment, string nip, string signature)
		{
			// nulowanie authenticationToken
			authenticationToken = null;

			Environment = environment;

			var loginRequest = new LicenceAuthenticationRequest
			{
				Nip = nip,
				Signature = signature
			};

			try
			{
				string newAuthenticationToken = CreateRequest("authentication-tokens/from-licence", "POST")
					.WithContent("application/json", loginRequest)
					.GetResponseString();

				ValidateToken(newAuthenticationToken);

				// ustawienie authenticationToken
				authenticationToken = newAuthenticationToken;

				return true;
			}
			catch (LoginFailedException)
			{
				return false;
			}
		}

		public bool LoginWithUserName(Environment environment, string userName, string password)
		{
			// nulowanie authenticationToken
			authenticationToken = null;

			Environment = environment;

			var loginRequest = new UserAuthenticationRequest
			{
				Name = userName,
				Password = password
			};

			try
			{
				// Unlike the other two logins, this one asks for text/plain explicitly.
				string newAuthenticationToken = CreateRequest("authentication-tokens", "POST")
					.Accept("text/plain")
					.WithContent("application/json", loginRequest)
					.GetResponseString();

				ValidateToken(newAuthenticationToken);

				// ustawienie authenticationToken
				authenticationToken = newAuthenticationToken;

				return true;
			}
			catch (LoginFailedException)
			{
				return false;
			}
		}

		private static void ValidateToken(string authenticationToken)
		{
			// Needs exactly three dot-separated segments, each built only from the bracketed
			// character class and possibly empty: a.b.c passes, two bare dots pass, and a.b.c.d or
			// anything with a space fails.
			Regex regex = new Regex(@"(^[A-Za-z0-9-_]*\.[A-Za-z0-9-_]*\.[A-Za-z0-9-_]*$)");
			if (!regex.IsMatch(authenticationToken))
			{
				throw new PortalException("Nieprawidłowy token");
			}
		}

		/// <summary>
		/// Only forgets the token locally; no request is sent, so the result is always true.
		/// </summary>
		public bool Logout()
		{
			// nulowanie authenticationToken
			authenticationToken = null;

			return true;
		}

		/// <summary>
		/// Pages through documents twenty at a time until the service returns an empty body: if
		/// pages 1 to 3 have content and page 4 is empty, four requests are made and three pages
		/// are joined.
		/// </summary>
		public string GetDocuments(string fileName, string from, string to)
		{
			int pageNo = 0;
			string documents = "";

			while (true)
			{
				pageNo++;
				IList<IUrlFormattable> queries = new List<IUrlFormattable>();
				queries.Add(new QueryParameter("pageNo", pageNo));
				queries.Add(new QueryParameter("pageSize", 20));
				// The bounds are passed as given, as postingFrom and postingTo, and only when
				// non-empty; otherwise that end of the range is left open.
				if (!string.IsNullOrEmpty(from))
				{
					queries.Add(new QueryParameter("postingFrom", from));
				}
				if (!string.IsNullOrEmpty(to))
				{
					queries.Add(new QueryParameter("postingTo", to));
				}

				var page = CreateRequest("documents", "GET", queries.ToArray())
					.Accept("text/vnd.ini")
					.GetResponseString();
				if (string.IsNullOrEmpty(page))
				{
					break;
				}
				// Pages are appended as they come, with no separator between them.
				documents += page;
			}

			if (!string.IsNullOrEmpty(fileName))
			{
				// WriteAllText overwrites an existing file, and Encoding.UTF8 writes a byte order
				// mark first.
				File.WriteAllText(fileName, documents, Encoding.UTF8);
			}

			return documents;
		}

		/// <summary>
		/// Same paging as GetDocuments but over new-ledger-entries, 100 per page, with the bounds
		/// sent as from and to.
		/// </summary>
		public string GetLedgerEntries(string fileName, string from, string to)
		{
			int pageNo = 0;
			string ledgers = "";

			while (true)
			{
				pageNo++;
				IList<IUrlFormattable> queries = new List<IUrlFormattable>();
				queries.Add(new QueryParameter("pageNo", pageNo));
				queries.Add(new QueryParameter("pageSize", 100));
				if (!string.IsNullOrEmpty(from))
				{
					queries.Add(new QueryParameter("from", from));
				}
				if (!string.IsNullOrEmpty(to))
				{
					queries.Add(new QueryParameter("to", to));
				}

				var page = CreateRequest("new-ledger-entries", "GET", queries.ToArray())
					.Accept("text/vnd.ini")
					.GetResponseString();
				if (string.IsNullOrEmpty(page))
				{
					break;
				}
				ledgers += page;
			}

			if (!string.IsNullOrEmpty(fileName))
			{
				File.WriteAllText(fileName, ledgers, Encoding.UTF8);
			}

			return ledgers;
		}

		public string GetLedgerEntry(string fileName, string uid)
		{
			// uid goes into the path unescaped.
			string ledger =
				CreateRequest("ledger-entry/" + uid, "GET")
					.Accept("text/vnd.ini")
					.GetResponseString();

			if (!string.IsNullOrEmpty(fileName))
			{
				File.WriteAllText(fileName, ledger, Encoding.UTF8);
			}

			return ledger;
		}

		public void PutLedgerEntryBinaryData(string uid, string fileName)
		{
			// The whole file is read into memory; X-File-Name carries the name with the uid prefix
			// removed.
			CreateRequest("ledger-entry/" + uid + "/binary-data", "PUT")
				.WithHeader("X-File-Name", GetPureFileName(uid, fileName))
				.WithContent("application/octet-stream", File.ReadAllBytes(fileName))
				.GetResponseString();
		}

		/// <summary>
		/// Strips the directory, then drops everything up to and including the first
		/// case-insensitive occurrence of uid plus a hyphen: for uid ABC, dir/abc-invoice.pdf gives
		/// invoice.pdf, and x-abc-invoice.pdf also gives invoice.pdf because the match may sit
		/// anywhere. An empty uid or no match returns the bare name.
		/// </summary>
		private string GetPureFileName(string uid, string fileName)
		{
			string pureFileName = Path.GetFileName(fileName);

			if (string.IsNullOrEmpty(uid))
			{
				return pureFileName;
			}

			string prefix = uid + "-";
			int index = pureFileName.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
			if (index < 0)
			{
				return pureFileName;
			}

			return pureFileName.Substring(index + prefix.Length);
		}

		public bool PatchLedgerEntry(string uid, string content, out bool created)
		{
			// 200 means an existing entry was updated and 201 means one was created; a 404,
			// returned here as a value, and any other non-throwing status give false with created
			// false.
			switch (PatchAndGetStatusCode("ledger-entry/" + uid, content, "text/vnd.ini"))
			{
				case HttpStatusCode.OK:
					created = false;
					return true;

				case HttpStatusCode.Created:
					created = true;
					return true;

				default:
					created = false;
					return false;
			}
		}

		public byte[] GetBinaryData(string fileName, string hash)
		{
			// The hash is sent as query parameter h; the bytes are saved only when fileName is
			// non-empty, overwriting any existing file.
			byte[] binaryData =
				CreateRequest("b", "GET", new QueryParameter("h", hash))
					.GetResponseBytes(true);

			if (!string.IsNullOrEmpty(fileName))
			{
				File.WriteAllBytes(fileName, binaryData);
			}

			return binaryData;
		}

		public string PostBinaryData(string fileName)
		{
			// Returns the response body, which PostLedgerResult stores as the hash of the uploaded
			// file.
			return CreateRequest("b", "POST")
				.WithContent("application/octet-stream", File.ReadAllBytes(fileName))
				.GetResponseString();
		}

		/// <summary>
		/// Pages like GetDocuments, 100 per page, with the year sent as a header on every page
		/// request instead of as a query parameter.
		/// </summary>
		public string GetLedgerAccounts(int year, string fileName)
		{
			int pageNo = 0;
			string ledgerAccounts = "";

			while (true)
			{
				pageNo++;
				IList<IUrlFormattable> queries = new List<IUrlFormattable>();
				queries.Add(new QueryParameter("pageNo", pageNo));
				queries.Add(new QueryParameter("pageSize", 100));

				var page = 
					CreateRequest("ledger-accounts", "GET", queries.ToArray())
						.Accept("text/vnd.ini")
						.WithHeader("vnd.welderia.company-setting.year", string.Format("{0}", year))
						.GetResponseString();
				if (string.IsNullOrEmpty(page))
				{
					break;
				}
				ledgerAccounts += page;
			}

			if (!string.IsNullOrEmpty(fileName))
			{
				File.WriteAllText(fileName, ledgerAccounts, Encoding.UTF8);
			}

			return ledgerAccounts;
		}

		public bool AddLedgerAccount(int year, string content)
		{
			// Always returns true; failures surface as exceptions from Post.
			Post("ledger-accounts", year, content);
			return true;
		}

		public bool PatchLedgerAccount(int year, int number, string content)
		{
			// The account number goes in the path and the year in a header; false means the
			// service answered 404.
			return Patch(string.Format("ledger-account/{0}", number), year, content);
		}

		/// <summary>
		/// Returns what Delete returned: false for a web error other than a 404, which throws.
		/// </summary>
		public bool DeleteLedgerAccount(int year, int number)
		{
			return Delete(string.Format("ledger-account/{0}", number), year);
		}

		public bool AddLedgerEntriesBinaryData(string uid, string fileName, string hash)
		{
			var data =
				new LedgerEntryBinaryData
				{
					Uid = uid,
					FileName = fileName,
					Hash = hash
				};

			// The three values go as a JSON body; the method returns true or throws.
			CreateRequest("ledger-entries-binary-data", "POST")
				.WithContent("application/json", data)
				.GetResponseString();
			return true;
		}

		public bool PatchDocument(string uid, string content)
		{
			// Two calls are needed: the document is fetched by uid to learn its numeric ID, then
			// patched at document/ID.
			var documents = CreateRequest("documents", "GET", new QueryParameter("uid", uid))
				.Accept("text/vnd.ini")
				.GetResponseString();

			// Takes the first ID=digits pair in the INI text; the word boundaries keep a key such
			// as DOCID=7 from matching, and if several documents come back only the first ID is
			// used.
			Match match = Regex.Match(documents, @"\bID=(?<id>\d+)\b");
			if (!match.Success)
			{
				// ID nie znalezione
				return false;
			}

			return Patch(string.Format("document/{0}", match.Groups["id"].Value), content, "text/vnd.ini");
		}

		public bool PatchCompanySetting(int year, string content)
		{
			// Here the year is part of the path, not the header that the year overload of Patch
			// adds.
			return Patch(string.Format("company-setting/{0}", year), content, "text/vnd.ini");
		}

		public bool PatchNaturalPerson(int year, string content)
		{
			return Patch(string.Format("natural-person/{0}", year), content, "text/vnd.ini");
		}

		public bool PatchNaturalPersonSocialInsurance(int year, string content)
		{
			// Same path as PatchNaturalPerson plus social-insurance, but the body is sent as XML.
			return Patch(string.Format("natural-person/{0}/social-insurance", year), content, "application/xml");
		}

		public bool DeleteLedgerResults(int year, int month)
		{
			// Covers one calendar month: from is the 1st and to is the last day from DaysInMonth,
			// so February of a leap year ends on the 29th. A month outside 1 to 12 throws in the
			// DateTime constructor before any request.
			CreateRequest("ledger-results", "DELETE",
				new QueryParameter("from", new DateTime(year, month, 1)),
				new QueryParameter("to", new DateTime(year, month, DateTime.DaysInMonth(year, month))))
				.GetResponseString();

			return true;
		}

		public bool PostLedgerResult(int year, int month, string name, string remarks, string code,
			string subCode, decimal value, string filePath)
		{
			// The file is uploaded first because the text returned for it becomes the SKROT value;
			// if the upload throws, no result is posted.
			var hash = PostBinaryData(filePath);

			// One [WYNIK] section with CRLF line endings; KWOTA uses the invariant culture, so
			// 1234.5 is written with a dot whatever the thread culture.
			CreateRequest("ledger-results", "POST")
				.WithContent("text/vnd.ini", "[WYNIK]\r\n" +
				                             string.Format("ROK={0}\r\n", year) +
				                             string.Format("MIESIAC={0}\r\n", month) +
				                             "PLIK=" + name + "\r\n" +
				                             "UWAGI=" + remarks + "\r\n" +
				                             "KOD=" + code + "\r\n" +
				                             "PODKOD=" + subCode + "\r\n" +
				                             "SKROT=" + hash + "\r\n" +
				                             "KWOTA=" + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\r\n")
				.GetResponseString();
			return true;
		}

		public CheckoutResult CompanyArchiveCheckout(string fileName)
		{
			try
			{
				byte[] binaryData = CreateRequest("company-archive/checkout", "GET")
					.Accept("application/octet-stream, text/plain")
					.GetResponseBytes(false);

				File.WriteAllBytes(fileName, binaryData);
			}
			catch (WebException exception)
			{
				// HttpWebRequest reports 4xx and 5xx answers as WebException, so the status is
				// read from the attached response.
				var response = exception.Response as HttpWebResponse;
				if (response != null)
				{
					if (response.StatusCode == HttpStatusCode.NotFound)
					{
						// The 404 body is not read, so the response is closed here before
						// returning.
						response.Close();
						return CheckoutResult.NotFound;
					}

					if (response.StatusCode == HttpStatusCode.BadRequest)
					{
						using (var stream = response.GetResponseStream())
						using (var streamReader = new StreamReader(stream))
						{
							// <locked|notReady>
							switch (streamReader.ReadToEnd())
							{
								// The body must match exactly and case-sensitively; any other 400
								// body falls through to the rethrow.
								case "locked":
									return CheckoutResult.Locked;
								case "notReady":
									return CheckoutResult.NotReady;
							}
						}
					}
				}

				// Anything not mapped above, including a timeout with no response, rethrows the
				// original exception.
				throw;
			}

			return CheckoutResult.Success;
		}

		public bool CompanyArchiveCheckin(string hash, bool release)
		{
			try
			{
				// release false adds hold=true; the hash is appended unescaped.
				var resource = "company-archive/checkin?h=" + hash;
				if (!release)
				{
					resource += "&hold=true";
				}

				using (var response =
					CreateRequest(resource, "PUT")
						.GetResponse() as HttpWebResponse)
				{
					if (response == null)
					{
						throw new Exception("No HTTP response");
					}

					// Only 201 counts as success; any other success status leaves the block and
					// ends at return false.
					if (response.StatusCode == HttpStatusCode.Created)
					{
						return true;
					}

					if (response.StatusCode == HttpStatusCode.BadRequest)
					{
						using (var stream = response.GetResponseStream())
						using (var streamReader = new StreamReader(stream))
						{
							throw new Exception(streamReader.ReadToEnd());
						}
					}
				}
			}
			catch (WebException exception)
			{
				var response = exception.Response as HttpWebResponse;
				// A 400 is turned into a plain Exception carrying the service's message text;
				// other web errors rethrow unchanged.
				if (response != null && response.StatusCode == HttpStatusCode.BadRequest)
				{
					using (var stream = response.GetResponseStream())
					using (var streamReader = new StreamReader(stream))
					{
						throw new Exception(streamReader.ReadToEnd());
					}
				}

				throw;
			}

			return false;
		}

		public bool AddBackupArchive(string fileName, string email, string phone)
		{
			try
			{
				// The file is read before any request is built, so a missing file fails without
				// contacting the service.
				var bytes = File.ReadAllBytes(fileName);
				var request =
					CreateRequest("backup-archives", "POST")
						.Accept("application/octet-stream, text/plain");

				// Contact headers are optional and added only when non-empty.
				if (!string.IsNullOrEmpty(email))
				{
					request = request.WithHeader("X-Contact-Email", email);
				}

				if (!string.IsNullOrEmpty(phone))
				{
					request = request.WithHeader("X-Contact-Phone", phone);
				}

				request = request.WithContent("application/octet-stream", bytes);

				// Handled like CompanyArchiveCheckin: 201 gives true, a 400 becomes an Exception
				// with the body text, and other outcomes end at false or rethrow.
				using (var response = request.GetResponse() as HttpWebResponse)
				{
					if (response == null)
					{
						throw new Exception("No HTTP response");
					}

					if (response.StatusCode == HttpStatusCode.Created)
					{
						return true;
					}

					if (response.StatusCode == HttpStatusCode.BadRequest)
					{
						using (var stream = response.GetResponseStream())
						using (var streamReader = new StreamReader(stream))
						{
							throw new Exception(streamReader.ReadToEnd());
						}
					}
				}
			}
			catch (WebException exception)
			{
				var response = exception.Response as HttpWebResponse;
				if (response != null && response.StatusCode == HttpStatusCode.BadRequest)
				{
					using (var stream = response.GetResponseStream())
					using (var streamReader = new StreamReader(stream))
					{
						throw new Exception(streamReader.ReadToEnd());
					}
				}

				throw;
			}

			return false;
		}

		/// <summary>
		/// Always returns true; the year travels in a header and any web error propagates.
		/// </summary>
		private bool Post(string resource, int year, string content)
		{
			CreateRequest(resource, "POST")
				.WithHeader("vnd.welderia.company-setting.year", string.Format("{0}", year))
				.WithContent("text/vnd.ini", content)
				.GetResponseString();

			return true;
		}

		/// <summary>
		/// A 404 becomes false so callers can tell a missing target from a failed call; any other
		/// web error rethrows.
		/// </summary>
		private bool Patch(string resource, int year, string content)
		{
			try
			{
				CreateRequest(resource, "PATCH")
					.WithHeader("vnd.welderia.company-setting.year", string.Format("{0}", year))
					.WithContent("text/vnd.ini", content)
					.GetResponseString();

				return true;
			}
			catch (WebException exception)
			{
                HttpWebResponse response = exception.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
				{
					return false;
				}

				throw;
			}
		}

		/// <summary>
		/// Returns the status instead of a boolean so PatchLedgerEntry can tell 200 from 201; a 404
		/// is handed back as a value.
		/// </summary>
		private HttpStatusCode PatchAndGetStatusCode(string resource, string content, string contentType)
		{
			try
			{
				return CreateRequest(resource, "PATCH")
					.WithContent(contentType, content)
					.GetResponseStatusCode();
			}
			catch (WebException exception)
			{
				HttpWebResponse response = exception.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
				{
					return HttpStatusCode.NotFound;
				}

				throw;
			}
		}

		/// <summary>
		/// Same 404-to-false rule as the year overload, but with no year header and a caller-chosen
		/// content type.
		/// </summary>
		private bool Patch(string resource, string content, string contentType)
		{
			try
			{
				CreateRequest(resource, "PATCH")
					.WithContent(contentType, content)
					.GetResponseString();

				return true;
			}
			catch (WebException exception)
			{
				HttpWebResponse response = exception.Response as HttpWebResponse;
				if (response != null && response.StatusCode == HttpStatusCode.NotFound)
				{
					return false;
				}

				throw;
			}
		}

		/// <summary>
		/// Handles a 404 the opposite way from Patch: it rethrows, while any other web error,
		/// including one with no response, becomes false.
		/// </summary>
		private bool Delete(string resource)
		{
			try
			{
				CreateRequest(resource, "DELETE").GetResponseString();

				return true;
			}
			catch (WebException exception)
			{
				HttpWebResponse response = exception.Response as HttpWebResponse;
				if (response != null && response.StatusCode == HttpStatusCode.NotFound)
				{
					throw;
				}

				return false;
			}
		}

		/// <summary>
		/// Same as the one-argument Delete with the year header added.
		/// </summary>
		private bool Delete(string resource, int year)
		{
			try
			{
				CreateRequest(resource, "DELETE")
					.WithHeader("vnd.welderia.company-setting.year", string.Format("{0}", year))
					.GetResponseString();

				return true;
			}
			catch (WebException exception)
			{
				HttpWebResponse response = exception.Response as HttpWebResponse;
				if (response != null && response.StatusCode == HttpStatusCode.NotFound)
				{
					throw;
				}

				return false;
			}
		}

		/// <summary>
		/// The URL is Url, then /api/, then resource and any query string, with no escaping applied
		/// here; the bearer header is added only while a token is held.
		/// </summary>
		private HttpWebRequest CreateRequest(string resource, string method, params IUrlFormattable[] queries)
		{
			var url = MakeQuery(Url + @"/api/" + resource, queries);
			var request = (HttpWebRequest) WebRequest.Create(url);
			request.Method = method;
			request.SetTimeouts();
			if (!string.IsNullOrEmpty(authenticationToken))
			{
				request.Headers.Add("Authorization", "Bearer " + authenticationToken);
			}

			return request;
		}

		[DebuggerStepThrough]
		private string MakeQuery(string resource, params IUrlFormattable[] queries)
		{
			// With no query items the resource comes back unchanged, so no stray ? is added.
			if (queries.Any() == false)
			{
				return resource;
			}

			// Null items and items whose formatter yields null are dropped; if nothing is left the
			// join is empty and TrimEnd removes the bare ?. For pageNo and pageSize, two pieces
			// are joined with &.
			return
				(resource + "?" +
				 string.Join("&", queries
					 .Where(o => o != null)
					 .Select(o => Formatters.Find(o).ToQuery(o))
					 .Where(o => o != null)
					 .ToList()))
					.TrimEnd('&').TrimEnd('?');
		}
	}
}
