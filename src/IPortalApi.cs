using System;
using System.Collections.Concurrent;
using System.Linq;
using WeldeRia.MK.Portal.Exceptions;
using WeldeRia.MK.Portal.Formatters;
using WeldeRia.MK.Portal.Model;

namespace WeldeRia.MK.Portal
{
    /// <summary>
    /// Result of CompanyArchiveCheckout. Success is the default value, 0.
    /// </summary>
    public enum CheckoutResult
    {
        Success,
        NotFound,
        Locked,
        NotReady
    }

    /// <summary>
    /// Passed to each login method. Inside this namespace the name hides System.Environment, and
    /// Live is the default value, 0.
    /// </summary>
    public enum Environment
    {
        Live,
        Staging,
        Test,
        Integration,
        Development,
        Local
    }

    public interface IPortalApi
    {
        /// <summary>
        /// Each login method returns a bool instead of throwing for a rejected login. Portal errors
        /// may still surface as exceptions.
        /// </summary>
        bool LoginWithDataSharingKey(Environment environment, string companyNip, string key, string nip, string signature);
        bool LoginWithLicence(Environment environment, string nip, string signature);
        bool LoginWithUserName(Environment environment, string userName, string password);
        bool Logout();

        /// <returns>zawartość pliku</returns>
        byte[] GetBinaryData(string filename, string hash);
        /// <returns>Hash przekazanego archiwum lub informację błędzie</returns>
        string PostBinaryData(string filename);

        #region Ledger

        string GetLedgerEntry(string filename, string uid);

        /// <param name="from">datetime</param>
        /// <param name="to">datetime</param>
        string GetLedgerEntries(string fileName, string from, string to);

        /// <param name="uid">zasadniczy uid lub debit_rs lub credit_rs - żeby uploadować załączniki (archiwa 7z z Zadaniami i załącznikami)</param>
        /// <param name="fileName">nazwa pliku do podejrzenia w logach</param>
        /// <param name="hash">hash pliku</param>
        bool AddLedgerEntriesBinaryData(string uid, string fileName, string hash);

        /// <param name="uid">uid dekretu (rejestru sprzedaży, zakupu czy czegoś innego)</param>
        /// <param name="content">json.Dekret</param>
        /// <param name="created">czy w trakcie akcji dodano dekret, czy go zmodyfikowano?...</param>
        bool PatchLedgerEntry(string uid, string content, out bool created);
        /// <summary>
        /// Returns nothing, so any failure can only be reported by an exception.
        /// </summary>
        void PutLedgerEntryBinaryData(string uid, string fileName);

        #endregion

        #region Documents

        /// <param name="from">datetime</param>
        /// <param name="to">datetime</param>
        string GetDocuments(string fileName, string from, string to);

        bool PatchDocument(string uid, string content);
        bool PostLedgerResult(int year, int month, string name, string remarks, string code, string subCode, decimal value, string filePath);
        bool DeleteLedgerResults(int year, int month);

        #endregion

        bool PatchCompanySetting(int year, string content);
        bool PatchNaturalPerson(int year, string content);
        bool PatchNaturalPersonSocialInsurance(int year, string content);

        #region LedgerAccounts

        /// <returns>json.LedgerAccounts</returns>
        string GetLedgerAccounts(int year, string fileName);

        bool AddLedgerAccount(int year, string content);
        bool PatchLedgerAccount(int year, int number, string content);

        bool DeleteLedgerAccount(int year, int number);

        #endregion

        /// <summary>
        /// The release flag is passed through as given with the hash.
        /// </summary>
        bool CompanyArchiveCheckin(string hash, bool release);
        CheckoutResult CompanyArchiveCheckout(string fileName);
        bool AddBackupArchive(string fileName, string email, string phone);
    }
}
