using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using WeldeRia.MK.Portal.Exceptions;
using Xunit;

namespace WeldeRia.MK.Portal.Tests
{
    /// <summary>
    /// Each job of PortalApi, signed in against the portal stand-in.
    /// </summary>
    [Collection("Portal")]
    public class PortalApiTests
    {
        /// <summary>
        /// xUnit injects the one fixture of the "Portal" collection, so Data and Work keep their
        /// contents from test to test.
        /// </summary>
        private readonly PortalFixture portal;

        public PortalApiTests(PortalFixture portal)
        {
            this.portal = portal;
        }

        /// <summary>
        /// A new client for each call, so no test depends on another test's sign-in or sign-out.
        /// </summary>
        private static PortalApi SignedIn()
        {
            var api = new PortalApi();
            Assert.True(api.LoginWithUserName(Environment.Test, PortalFixture.User, PortalFixture.Password));
            return api;
        }

        /// <summary>
        /// Writing the same name again overwrites the file, so each test picks its own file names.
        /// </summary>
        private string WorkFile(string name, string content)
        {
            var path = Path.Combine(portal.Work, name);
            File.WriteAllText(path, content);
            return path;
        }

        private string Stored(params string[] parts)
        {
            return File.ReadAllText(Path.Combine(portal.Data, Path.Combine(parts)));
        }

        private static void AssertUnauthorized(Action call)
        {
            var exception = Assert.Throws<WebException>(call);
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse) exception.Response).StatusCode);
        }

        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
            }
        }

        [Fact]
        public void LoginWithUserNameAuthorisesTheNextCallOnlyWithTheRightPassword()
        {
            var api = new PortalApi();

            Assert.True(api.LoginWithUserName(Environment.Staging, PortalFixture.User, PortalFixture.Password));
            Assert.Equal("", api.GetLedgerAccounts(1999, null));

            Assert.False(api.LoginWithUserName(Environment.Staging, PortalFixture.User, "złe hasło"));
            AssertUnauthorized(() => api.GetLedgerAccounts(1999, null));
        }

        [Fact]
        public void LicenceAndDataSharingKeyLoginsAreRefusedAndLeaveTheClientSignedOut()
        {
            var api = SignedIn();
            Assert.False(api.LoginWithLicence(Environment.Local, "1234567890", "podpis"));
            AssertUnauthorized(() => api.GetLedgerAccounts(1999, null));

            api = SignedIn();
            Assert.False(api.LoginWithDataSharingKey(Environment.Development, "1234567890", "klucz", "0987654321", "podpis"));
            AssertUnauthorized(() => api.GetLedgerAccounts(1999, null));
        }

        [Fact]
        public void CallsAfterLogoutAreUnauthorised()
        {
            var api = SignedIn();

            Assert.True(api.Logout());

            AssertUnauthorized(() => api.GetLedgerEntry(null, "DEKRET-1"));
        }

        [Fact]
        public void BinaryDataRoundTripsByItsHash()
        {
            var api = SignedIn();
            var file = WorkFile("faktura.pdf", "treść faktury");
            var copy = Path.Combine(portal.Work, "kopia.pdf");

            var hash = api.PostBinaryData(file);

            Assert.Equal(Sha256(file), hash);
            Assert.Equal(File.ReadAllBytes(file), api.GetBinaryData(copy, hash));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
            Assert.Throws<WebException>(() => api.GetBinaryData(null, new string('0', 64)));
        }

        [Fact]
        public void PatchLedgerEntryCreatesThenMerges()
        {
            var api = SignedIn();
            var file = Path.Combine(portal.Work, "dekret.ini");

            Assert.True(api.PatchLedgerEntry("DEKRET-2", "[DEKRET]\r\nUID=DEKRET-2\r\nKWOTA=1\r\n", out var created));
            Assert.True(created);
            // The merge skips the [DEKRET] line because it starts with '['. KWOTA=1 is replaced in
            // place and OPIS=czynsz is appended, and each line is written back with \r\n, which
            // gives the merged text below.
            Assert.True(api.PatchLedgerEntry("DEKRET-2", "[DEKRET]\r\nKWOTA=2\r\nOPIS=czynsz\r\n", out created));
            Assert.False(created);

            const string merged = "[DEKRET]\r\nUID=DEKRET-2\r\nKWOTA=2\r\nOPIS=czynsz\r\n";
            Assert.Equal(merged, api.GetLedgerEntry(file, "DEKRET-2"));
            Assert.Equal(merged, File.ReadAllText(file));
        }

        [Fact]
        public void GetLedgerEntriesKeepsThoseChangedWithinTheBounds()
        {
            var api = SignedIn();
            api.PatchLedgerEntry("DEKRET-3", "UID=DEKRET-3\r\n", out _);
            api.PatchLedgerEntry("DEKRET-4", "UID=DEKRET-4\r\n", out _);
            var today = DateTime.Today.ToString("yyyy-MM-dd");

            var entries = api.GetLedgerEntries(null, today, today);

            // Contains, not Equal, because other tests also write ledger entries today into the
            // same folder.
            Assert.Contains("UID=DEKRET-3\r\n", entries);
            Assert.Contains("UID=DEKRET-4\r\n", entries);
            Assert.Equal("", api.GetLedgerEntries(null, "2000-01-01", "2000-12-31"));
        }

        [Fact]
        public void LedgerEntryAttachmentsAreStoredByNameAndByHash()
        {
            var api = SignedIn();
            api.PatchLedgerEntry("DEKRET-5", "UID=DEKRET-5\r\n", out _);
            var hash = api.PostBinaryData(WorkFile("umowa.7z", "archiwum"));

            api.PutLedgerEntryBinaryData("DEKRET-5", WorkFile("dekret-5-faktura.pdf", "faktura"));
            Assert.True(api.AddLedgerEntriesBinaryData("DEKRET-5", "umowa.7z", hash));

            Assert.Equal("faktura", Stored("ledger-entries", "DEKRET-5", "faktura.pdf"));
            Assert.Equal("archiwum", Stored("ledger-entries", "DEKRET-5", "umowa.7z"));
            var exception = Assert.Throws<PortalException>(
                () => api.AddLedgerEntriesBinaryData("DEKRET-5", "brak.7z", new string('0', 64)));
            Assert.Equal("Nie znaleziono pliku o podanym skrócie", exception.Message);
        }

        [Fact]
        public void DocumentsArePagedFilteredAndPatchedByUid()
        {
            var folder = Directory.CreateDirectory(Path.Combine(portal.Data, "documents")).FullName;
            for (var id = 1; id <= 21; id++)
            {
                File.WriteAllText(Path.Combine(folder, id + ".ini"),
                    $"[DOKUMENT]\r\nID={id}\r\nUID=DOK-{id}\r\nDATA_KSIEGOWANIA=2026-01-{id:00}\r\n");
            }
            var api = SignedIn();
            var file = Path.Combine(portal.Work, "dokumenty.ini");

            var all = api.GetDocuments(file, "2026-01-01", "2026-01-31");
            // Both bounds are inclusive by date, so exactly IDs 5 and 6 come back, in numeric
            // order.
            var some = api.GetDocuments(null, "2026-01-05", "2026-01-06");

            // Counting all 21 and finding ID=21 checks that no document is lost, whatever pages
            // the client fetches them in.
            Assert.Equal(21, all.Split(new[] { "[DOKUMENT]" }, StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.Contains("ID=21\r\n", all);
            Assert.Equal(all, File.ReadAllText(file));
            Assert.Equal("[DOKUMENT]\r\nID=5\r\nUID=DOK-5\r\nDATA_KSIEGOWANIA=2026-01-05\r\n" +
                         "[DOKUMENT]\r\nID=6\r\nUID=DOK-6\r\nDATA_KSIEGOWANIA=2026-01-06\r\n", some);

            Assert.True(api.PatchDocument("DOK-7", "[DOKUMENT]\r\nZAKSIEGOWANY=1\r\n"));
            Assert.Contains("ZAKSIEGOWANY=1", Stored("documents", "7.ini"));
            // No document has this UID, and the client reports that as false rather than throwing.
            Assert.False(api.PatchDocument("DOK-99", "[DOKUMENT]\r\nZAKSIEGOWANY=1\r\n"));
        }

        [Fact]
        public void LedgerResultsArePostedWithTheFileHashAndDeletedByMonth()
        {
            var api = SignedIn();
            var file = WorkFile("wynik.pdf", "wynik");

            Assert.True(api.PostLedgerResult(2026, 3, "wynik.pdf", "uwagi", "PIT", "5", 12.5m, file));
            Assert.True(api.PostLedgerResult(2026, 4, "wynik.pdf", "uwagi", "PIT", "5", 7m, file));

            var march = Stored("ledger-results", "2026-3-1.ini");
            Assert.Contains("SKROT=" + Sha256(file) + "\r\n", march);
            Assert.Contains("KWOTA=12.5\r\n", march);

            Assert.True(api.DeleteLedgerResults(2026, 3));
            Assert.False(File.Exists(Path.Combine(portal.Data, "ledger-results", "2026-3-1.ini")));
            Assert.True(File.Exists(Path.Combine(portal.Data, "ledger-results", "2026-4-1.ini")));
        }

        [Fact]
        public void CompanySettingsAreStored()
        {
            var api = SignedIn();
            const string insurance = "<?xml version=\"1.0\"?><ZUS><KOD>0510</KOD></ZUS>";

            Assert.True(api.PatchCompanySetting(2026, "[FIRMA]\r\nNIP=1234567890\r\n"));
            Assert.True(api.PatchNaturalPerson(2026, "[OSOBA]\r\nPESEL=80010112345\r\n"));
            Assert.True(api.PatchNaturalPersonSocialInsurance(2026, insurance));

            // Merge drops the [FIRMA] line and the file is new, so only the NIP line with \r\n is
            // stored.
            Assert.Equal("NIP=1234567890\r\n", Stored("company-setting", "2026.ini"));
            Assert.Equal("PESEL=80010112345\r\n", Stored("natural-person", "2026.ini"));
            Assert.Equal(insurance, Stored("natural-person", "2026-social-insurance.xml"));
        }

        [Fact]
        public void LedgerAccountsAreAddedListedPatchedAndDeletedPerYear()
        {
            var api = SignedIn();

            Assert.True(api.AddLedgerAccount(2030, "[KONTO]\r\nNUMER=201\r\nNAZWA=Rozrachunki\r\n"));
            Assert.True(api.AddLedgerAccount(2030, "[KONTO]\r\nNUMER=100\r\nNAZWA=Kasa\r\n"));
            // The accounts come back ordered by number, so account 100 comes first although it was
            // added second.
            Assert.Equal("[KONTO]\r\nNUMER=100\r\nNAZWA=Kasa\r\n[KONTO]\r\nNUMER=201\r\nNAZWA=Rozrachunki\r\n",
                api.GetLedgerAccounts(2030, null));
            Assert.Equal("", api.GetLedgerAccounts(2031, null));

            Assert.True(api.PatchLedgerAccount(2030, 100, "NAZWA=Kasa główna\r\n"));
            Assert.Contains("NAZWA=Kasa główna\r\n", Stored("ledger-accounts", "2030", "100.ini"));
            // Patching an account that does not exist gets a 404, which the client reports as
            // false.
            Assert.False(api.PatchLedgerAccount(2030, 999, "NAZWA=Brak\r\n"));

            Assert.True(api.DeleteLedgerAccount(2030, 201));
            Assert.DoesNotContain("NUMER=201", api.GetLedgerAccounts(2030, null));
            // Deleting an account that does not exist also gets a 404, but here the client throws
            // instead of returning false.
            Assert.Throws<WebException>(() => api.DeleteLedgerAccount(2030, 999));
            Assert.Throws<PortalException>(() => api.AddLedgerAccount(2030, "[KONTO]\r\nNAZWA=Bez numeru\r\n"));
        }

        [Fact]
        public void DeleteLedgerAccountSignedOutReportsFailureAndKeepsTheAccount()
        {
            var api = SignedIn();
            api.AddLedgerAccount(2032, "[KONTO]\r\nNUMER=300\r\n");
            api.Logout();

            Assert.False(api.DeleteLedgerAccount(2032, 300));

            Assert.True(File.Exists(Path.Combine(portal.Data, "ledger-accounts", "2032", "300.ini")));
        }

        [Fact]
        public void CompanyArchiveIsCheckedInHeldAndCheckedOut()
        {
            var api = SignedIn();
            var archive = WorkFile("archiwum.7z", "archiwum firmy");
            var hash = api.PostBinaryData(archive);
            var checkedOut = Path.Combine(portal.Work, "pobrane.7z");

            Assert.Equal(CheckoutResult.NotFound, api.CompanyArchiveCheckout(checkedOut));
            Assert.True(api.CompanyArchiveCheckin(hash, false));
            Assert.Equal(CheckoutResult.Locked, api.CompanyArchiveCheckout(checkedOut));
            Assert.True(api.CompanyArchiveCheckin(hash, true));
            Assert.Equal(CheckoutResult.Success, api.CompanyArchiveCheckout(checkedOut));
            Assert.Equal(File.ReadAllBytes(archive), File.ReadAllBytes(checkedOut));

            var exception = Assert.Throws<Exception>(() => api.CompanyArchiveCheckin(new string('0', 64), true));
            Assert.Equal("Nie znaleziono archiwum o podanym skrócie", exception.Message);
        }

        [Fact]
        public void BackupArchiveIsStoredAndAnEmptyOneRefused()
        {
            var api = SignedIn();

            Assert.True(api.AddBackupArchive(WorkFile("kopia.bak", "kopia zapasowa"), "biuro@example.pl", "+48 600 100 200"));
            // Only this test writes backups, so the first free name in the folder is 1.bin, with
            // its contact headers in 1.txt, one line each.
            Assert.Equal("kopia zapasowa", Stored("backup-archives", "1.bin"));
            Assert.Equal("X-Contact-Email: biuro@example.pl\nX-Contact-Phone: +48 600 100 200\n", Stored("backup-archives", "1.txt"));
            Assert.True(api.AddBackupArchive(WorkFile("kopia2.bak", "druga kopia"), null, ""));
            Assert.Equal("druga kopia", Stored("backup-archives", "2.bin"));
            Assert.Equal("", Stored("backup-archives", "2.txt"));

            var exception = Assert.Throws<Exception>(() => api.AddBackupArchive(WorkFile("pusta.bak", ""), null, null));
            Assert.Equal("Archiwum kopii zapasowej jest puste", exception.Message);
        }
    }
}
