/*
 * Reads, verifies, decrypts and installs the manager's license file, license.dat, which lives in
 * the parent of the process's working directory. A file is opened in layers. First comes gzip plus
 * block-wise RSA using the key pair kept in a named CSP container. Then gzip JSON gives a
 * LicenseKey whose signature and allowed MAC addresses are checked, then AES with a key derived
 * from the manager identifier, then gzip JSON gives the LicenseInfo. Files are matched to database
 * records by the Base64 MD5 of their bytes, and the last decoded result is cached per hash, while
 * legacy records instead carry numeric keys whose digits encode level and seats. Installing backs
 * up the current file, writes the new one and records it, restoring the backup on failure.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Common.Utils.Converters;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.LicenseEngine.Models;
using Miletia.Manager.Common.Domain.WebManager;

#endregion

namespace Miletia.LicenseEngine
{
    /// <summary>
    /// Instances hold the decoded-license cache, while the manager identifier is static and shared
    /// by all instances.
    /// </summary>
    internal class LicenseEngine
    {
        #region Constants

        #region KeySize

        /// <summary>
        /// RSA modulus size in bits. DecryptLicenseKey reads ciphertext in chunks of KeySize / 8 =
        /// 256 bytes, so every encrypted block in a license file must have that length.
        /// </summary>
        private const int KeySize = 2048;

        #endregion

        #region LicenseFileName

        /// <summary>
        /// Resolved by GetFileInfo against the parent of the working directory; BackupFile derives
        /// license.dat.bkp beside it.
        /// </summary>
        private const string LicenseFileName = "license.dat";

        #endregion

        #endregion

        #region Fields

        #region _cspParameters

        /// <summary>
        ///     <para>CSP is a "container" that works like a keystore</para>
        ///     <para>
        ///         A <see cref="RSACryptoServiceProvider" /> can be defined for one CSP. CSPs are used to control how the key
        ///         will be stored into safely used by the encryption provider
        ///     </para>
        /// </summary>
        private readonly CspParameters _cspParameters;

        #endregion

        #region _publicKey

        /// <summary>
        /// Public half only, exported once in the constructor and handed out by GetPublicKey; the
        /// private key stays in the CSP container.
        /// </summary>
        private readonly RSAParameters _publicKey;

        #endregion

        #region _managerIdentifier

        /// <summary>
        /// Static, so every instance shares one value. Guid.Empty means not yet computed, and
        /// GetManagerIdentifier fills it on first use.
        /// </summary>
        private static Guid _managerIdentifier;

        #endregion

        #region _lastReadLicenseInfo

        /// <summary>
        /// Decoded terms for the file whose hash is in _lastReadLicenseFile. GetCurrentLicense sets
        /// both together and only after a successful extraction, so a cache hit skips decryption
        /// and every check.
        /// </summary>
        private LicenseInfo _lastReadLicenseInfo;

        #endregion

        #region _lastReadLicenseFile

        /// <summary>
        /// Base64 MD5 of the last file decoded successfully; the cache key for
        /// _lastReadLicenseInfo.
        /// </summary>
        private string _lastReadLicenseFile;

        #endregion

        #endregion
        
        #region Methods

        #region Private

        #region GetFileInfo

        /// <summary>
        /// Builds a path in the parent of the working directory: a working directory of ...\app\bin
        /// and license.dat give ...\app\license.dat. Returns null when either directory is missing.
        /// A rooted filename comes back from Path.Combine unchanged, which lets RestoreFile pass a
        /// full path.
        /// </summary>
        private FileInfo GetFileInfo(string filename)
        {
            FileInfo licenseFile = null;

            DirectoryInfo di = new DirectoryInfo(Directory.GetCurrentDirectory());
            if (di.Exists && di.Parent != null && di.Parent.Exists)
                licenseFile = new FileInfo(Path.Combine(di.Parent.FullName, filename));

            return licenseFile;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Opening the provider with _cspParameters loads the key pair already persisted under that
        /// container name or, if none exists, generates a 2048-bit pair and stores it there.
        /// DecryptLicenseKey reopens the same container, so both use one key. The warning records
        /// how long this setup took.
        /// </summary>
        internal LicenseEngine()
        {
            DateTime processStartDate = DateTime.UtcNow;

            _cspParameters = new CspParameters
            {
                ProviderType = 1,
                KeyNumber = (int) KeyNumber.Exchange,
                KeyContainerName = "MileTia Licensing CSP"
            };

            using (RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(KeySize, _cspParameters))
                _publicKey = rsaCryptoServiceProvider.ExportParameters(false);

            Logger.GetLogger(this).Warn("License engine initialized in {0} ms", (DateTime.UtcNow - processStartDate).TotalMilliseconds);
        }

        #endregion

        #region DecryptLicenseKey

        /// <summary>
        /// Reverses the outermost layer: gunzips the input, decrypts each 256-byte chunk with the
        /// container's private key using OAEP padding (the true argument), and joins the plaintexts
        /// in order. For example, 512 decompressed bytes yield two decrypted pieces. A chunk that
        /// cannot be decrypted throws CryptographicException, which ExtractLicenseInfo logs as a
        /// warning.
        /// </summary>
        private byte[] DecryptLicenseKey(byte[] license)
        {
            if (license == null)
                throw new ArgumentNullException(nameof(license));

            byte[] block = null;

            using (RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(KeySize, _cspParameters))
            using (MemoryStream outStream = new MemoryStream())
            using (MemoryStream inStream = new MemoryStream(license))
            using (GZipStream zipStream = new GZipStream(inStream, CompressionMode.Decompress))
            {
                byte[] buffer = new byte[rsaCryptoServiceProvider.KeySize / 8];
                while (zipStream.Read(buffer, 0, buffer.Length) > 0)
                {
                    byte[] decryptedBuffer = rsaCryptoServiceProvider.Decrypt(buffer, true);
                    outStream.Write(decryptedBuffer, 0, decryptedBuffer.Length);
                }

                block = outStream.ToArray();
            }

            return block;
        }

        #endregion

        #region Format

        /// <summary>
        /// Serializes to JSON with Converters.Version, encodes it as UTF-8 and gzips it; Extract
        /// reverses these steps.
        /// </summary>
        internal byte[] Format<T>(T data) where T : class
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            byte[] packet = null;

            string serializedXml = JsonConvert.SerializeObject(data, Converters.Version);

            using (MemoryStream output = new MemoryStream(Encoding.UTF8.GetBytes(serializedXml)))
            using (MemoryStream input = new MemoryStream())
            {
                using (GZipStream zipStream = new GZipStream(input, CompressionMode.Compress))
                    output.CopyTo(zipStream);

                // Read only after the GZipStream above is disposed, which flushes the remaining
                // compressed data and the gzip trailer; reading earlier would give a truncated
                // archive.
                packet = input.ToArray();
            }

            return packet;
        }

        #endregion

        #region Extract

        /// <summary>
        /// Gunzips the bytes fully, decodes them as UTF-8 and deserializes the JSON with the same
        /// converter Format uses, so data produced by Format round-trips. Corrupt gzip or JSON
        /// throws, leaving the handling to the caller.
        /// </summary>
        private T Extract<T>(byte[] bytes) where T : class
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));

            T data;
            data = default;

            using (MemoryStream input = new MemoryStream(bytes))
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream zipStream = new GZipStream(input, CompressionMode.Decompress))
                    zipStream.CopyTo(output);

                byte[] decompressed = output.ToArray();
                data = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(decompressed), Converters.Version);
            }

            return data;
        }

        #endregion

        #region CheckLicenseKey

        /// <summary>
        /// Returns true only when licenseKey.Signature is a valid RSA SHA-256 signature of
        /// licenseKey.License under licenseKey.PublicKey and, when the MAC check below runs, the
        /// license also lists an address of this host.
        /// </summary>
        private bool CheckLicenseKey(LicenseKey licenseKey)
        {
            if (licenseKey == null)
                throw new ArgumentNullException(nameof(licenseKey));

            bool success = false;

            using (RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(KeySize))
            {
                rsaCryptoServiceProvider.ImportParameters(licenseKey.PublicKey);

                // PublicOnly is false when the imported parameters include private components.
                // Such a key is refused with an exception instead of a false result.
                if (!rsaCryptoServiceProvider.PublicOnly)
                    throw new CryptographicException("Check of the signature is restricted to be done by only a public key !");

                using (SHA256CryptoServiceProvider sHA256CryptoServiceProvider = new SHA256CryptoServiceProvider())
                    success = rsaCryptoServiceProvider.VerifyData(licenseKey.License, sHA256CryptoServiceProvider, licenseKey.Signature);
            }

            if (success)
            {
                bool isDockerized;
                // The MAC comparison runs only when DOTNET_RUNNING_IN_CONTAINER parses as false.
                // With "true", with no variable, or with a value bool.TryParse rejects, the
                // signature result stands alone.
                if (bool.TryParse(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), out isDockerized) && !isDockerized)
                {
                    //Aggrega i MAC address del server
                    var serverMacAddresses = LicenseUtils.GetMacAddresses();
                    
                    // Get the MAC addresses from the license key
                    var licenseMacAddresses = licenseKey.AllowedMacAddresses.Select(x => x.MacAddress).ToArray();
                    // Addresses are compared as exact strings, so both lists must use the same
                    // format and letter case to match.
                    var hostMacAddresses    = serverMacAddresses.Select(x => x.MacAddress).ToArray();
                    
                    // Check if there is any common MAC address
                    var result = licenseMacAddresses.Intersect(hostMacAddresses);
                    // One shared address is enough: a license listing {A, B} on a host with {B, C}
                    // intersects to {B} and keeps success true. An empty intersection fails,
                    // including when the license lists no addresses.
                    if (result.Any() == false)
                        success = false;
                }
            }

            return success;
        }
        #endregion

        #region DecryptLicenseInfo

        /// <summary>
        /// Decrypts the inner payload with RijndaelManaged defaults: a 256-bit key, 128-bit blocks,
        /// CBC mode and PKCS7 padding. Key and IV come from PBKDF2 over the manager identifier
        /// string, with licenseKey.Encryption as salt, so only a manager with the same identifier
        /// recovers the right plaintext. A wrong key normally shows up as a padding
        /// CryptographicException. The returned array holds the plaintext.
        /// </summary>
        private byte[] DecryptLicenseInfo(LicenseKey licenseKey)
        {
            if (licenseKey == null)
                throw new ArgumentNullException(nameof(licenseKey));

            byte[] encryptedBytes = null;

            Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(GetManagerIdentifier().ToString(), licenseKey.Encryption);

            using (RijndaelManaged encryptor = new RijndaelManaged())
            {
                // Order matters: GetBytes continues one derived stream, so the first 32 bytes form
                // the key and the next 16 the IV. Swapping these lines changes both values.
                encryptor.Key = rfc2898DeriveBytes.GetBytes(encryptor.KeySize / 8);
                encryptor.IV = rfc2898DeriveBytes.GetBytes(encryptor.BlockSize / 8);
                ICryptoTransform decryptor = encryptor.CreateDecryptor(encryptor.Key, encryptor.IV);

                using (MemoryStream stream = new MemoryStream(licenseKey.License))
                using (CryptoStream cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                using (MemoryStream output = new MemoryStream())
                {
                    cryptoStream.CopyTo(output);
                    encryptedBytes = output.ToArray();
                }
            }

            return encryptedBytes;
        }

        #endregion

        #region ExtractRegistrationLevel

        /// <summary>
        /// Reads the eighth character of the key as a digit: 5 gives Premium, 7 gives Essential,
        /// and anything else throws. A non-digit throws FormatException and a key shorter than
        /// eight characters throws IndexOutOfRangeException; nothing here catches them.
        /// </summary>
        private RegistrationLevel ExtractRegistrationLevel(LicensePoco license)
        {
            if (license == null)
                throw new ArgumentNullException(nameof(license));

            RegistrationLevel registrationLevel;

            int registrationLevelType = int.Parse(license.Key.ToCharArray()[7].ToString());
            if (registrationLevelType == 5)
                registrationLevel = RegistrationLevel.Premium;
            else if (registrationLevelType == 7)
                registrationLevel = RegistrationLevel.Essential;
            else
                throw new Exception($"Unknown license type : {registrationLevelType}");

            return registrationLevel;
        }

        #endregion

        #region ExtractSeatsQuantity

        /// <summary>
        /// Validates a legacy numeric key and decodes its seat count. Returns 0 when either check
        /// fails or any step throws, for example on a short key.
        /// </summary>
        private int ExtractSeatsQuantity(LicensePoco license)
        {
            if (license == null)
                throw new ArgumentNullException(nameof(license));

            int seatsQuantity = 0;
            char[] licenseNumberChars = license.Key.ToCharArray();
            try
            {
                int fixedPartSum = int.Parse(licenseNumberChars[0].ToString()) + int.Parse(licenseNumberChars[1].ToString());
                // Check digit: index 7 must be one more than the sum of digits 0 and 1. For
                // example, 2 and 2 sum to 4, so index 7 must be 5, which ExtractRegistrationLevel
                // reads as Premium.
                bool isValidCheckControl = int.Parse(licenseNumberChars[7].ToString()) - fixedPartSum == 1;

                // Indexed by digit, each entry equals the digit sum of twice the digit, minus the
                // digit. Adding it therefore turns d into its Luhn doubled value: 7 adds 7 + (-2)
                // = 5, the digit sum of 14.
                int[] extraValues = new[] {0, 1, 2, 3, 4, -4, -3, -2, -1, 0};
                int sum = 0;
                for (int i = licenseNumberChars.Length - 1; i > -1; i--)
                {
                    // At a doubled position a non-digit character indexes outside extraValues and
                    // throws, which the catch turns into 0.
                    int currentValue = licenseNumberChars[i] - '0';
                    sum += currentValue;
                    // (i - Length) is zero or negative and C# % keeps the sign, so this holds when
                    // i has the same parity as Length. For a 10-digit key those are indexes 8, 6,
                    // 4, 2 and 0, every second digit counting left from the last.
                    if ((i - licenseNumberChars.Length) % 2 == 0)
                        sum += extraValues[currentValue];
                }

                bool isWellDividedByTen = sum % 10 == 0;
                if (isWellDividedByTen && isValidCheckControl)
                {
                    // The quantity is digit 2 followed by as many zeros as digit 3: digits 2 and 3
                    // give "2000". Digits 3 and 9 give 3000000000, which overflows int.Parse and
                    // ends as 0 through the catch.
                    StringBuilder quantityString = new StringBuilder(licenseNumberChars[2].ToString());
                    int quantityPower = int.Parse(licenseNumberChars[3].ToString());
                    for (int i = 0; i < quantityPower; i++)
                        quantityString.Append("0");

                    seatsQuantity = int.Parse(quantityString.ToString());
                }
            }
            catch (Exception)
            {
                seatsQuantity = 0;
            }

            return seatsQuantity;
        }

        #endregion

        #region ExtrapolateLegacyLicense

        /// <summary>
        /// Legacy keys never expire; level and seats come from the key's digits. An unknown level
        /// throws, while an invalid seat encoding only becomes 0.
        /// </summary>
        private LicenseInfo ExtrapolateLegacyLicense(LicensePoco license)
        {
            if (license == null)
                throw new ArgumentNullException(nameof(license));

            LicenseInfo licenseInfo = new LicenseInfo
            {
                ExpirationDate = DateTime.MaxValue,
                RegistrationLevel = ExtractRegistrationLevel(license),
                Quantity = ExtractSeatsQuantity(license)
            };

            return licenseInfo;
        }

        #endregion

        #endregion

        #region Internal

        #region BasicLicense

        /// <summary>
        /// A new object on every read, so callers can modify it without affecting others: no
        /// expiry, 1000 seats, Free level.
        /// </summary>
        internal LicenseInfo BasicLicense => new LicenseInfo
        {
            ExpirationDate = DateTime.MaxValue,
            Quantity = 1000,
            RegistrationLevel = RegistrationLevel.Free
        };

        #endregion

        #region FreeLicense

        /// <summary>
        /// Trial lasting two months from the creation date DaoHelper returns for the fixed
        /// identifier, with 5 seats at Registered level. Each read queries the database again.
        /// AddMonths keeps the day of month, clamped to the last day of a shorter target month.
        /// </summary>
        internal LicenseInfo FreeLicense
        {
            get     
            {
                // Manager installation date (date of 'managerkey' creation)
                DateTime managerCreationDate = DaoHelper.GetCreationDate(Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"));

                return new LicenseInfo
                {
                    ExpirationDate = managerCreationDate.AddMonths(2),
                    Quantity = 5,
                    RegistrationLevel = RegistrationLevel.Registered
                };
            }
        }

        #endregion
        
        #region ExtrapolateLegacyLicenses

        /// <summary>
        /// Combines all legacy keys: seats are summed, and the level is Premium if any key is
        /// Premium, otherwise Essential. Keys worth 2000 Essential and 500 Premium give 2500
        /// Premium. An empty sequence gives 0 seats at Essential. Exceptions from
        /// ExtractRegistrationLevel propagate to the caller.
        /// </summary>
        internal LicenseInfo ExtrapolateLegacyLicenses(IEnumerable<LicensePoco> legacyLicenses)
        {
            LicenseInfo[] licenseInfos = legacyLicenses.Select(ExtrapolateLegacyLicense).ToArray();
            return new LicenseInfo
            {
                ExpirationDate = DateTime.MaxValue,
                Quantity = licenseInfos.Sum(x => x.Quantity),
                RegistrationLevel = licenseInfos.Any(x => x.RegistrationLevel == RegistrationLevel.Premium) ? RegistrationLevel.Premium : RegistrationLevel.Essential
            };
        }

        #endregion

        #region ExtractLicenseInfo

        /// <summary>
        /// Unwraps a license file in this order: RSA block layer, LicenseKey JSON, signature and
        /// MAC check, manager-bound AES layer, LicenseInfo JSON. Returns null when the check fails
        /// or any step throws. Cryptographic failures are logged as warnings and all others as
        /// errors, and no exception leaves this method.
        /// </summary>
        internal LicenseInfo ExtractLicenseInfo(byte[] licenseFileBytes)
        {
            if (licenseFileBytes == null)
                throw new ArgumentNullException(nameof(licenseFileBytes));

            LicenseInfo licenseInfo = null;

            try
            {
                byte[] licenseBytes = DecryptLicenseKey(licenseFileBytes);
                LicenseKey licenseKey = Extract<LicenseKey>(licenseBytes);
                if (CheckLicenseKey(licenseKey))
                {
                    byte[] infoBytes = DecryptLicenseInfo(licenseKey);
                    licenseInfo = Extract<LicenseInfo>(infoBytes);
                }
            }
            catch (CryptographicException ex)
            {
                Logger.GetLogger(this).Warn(ex);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }

            return licenseInfo;
        }

        #endregion
        
        #region BackupFile

        /// <summary>
        /// Copies the current file to a .bkp file beside it, replacing any older backup, then
        /// deletes the original so ApplyLicense can write a fresh file. Attributes are reset first
        /// because an applied file is ReadOnly, and FileInfo.Delete fails on ReadOnly files.
        /// Returns null when there was no file to back up.
        /// </summary>
        private FileInfo BackupFile(FileInfo fileInfo)
        {
            FileInfo backup = null;

            if (fileInfo.Exists)
            {
                Logger.GetLogger(this).Debug("Backup old license file");

                backup = GetFileInfo(fileInfo.Name + ".bkp");

                if (backup.Exists)
                {
                    backup.Attributes = FileAttributes.Normal;
                    backup.Delete();
                }

                fileInfo.CopyTo(backup.FullName);
                // Refresh updates the cached state so Exists reports the new copy, which
                // ApplyLicense checks afterwards.
                backup.Refresh();

                fileInfo.Attributes = FileAttributes.Normal;
                fileInfo.Delete();
            }

            return backup;
        }

        #endregion

        #region RestoreFile

        /// <summary>
        /// Copies a backup from BackupFile back under its full name minus the last four characters,
        /// so license.dat.bkp returns as license.dat. The backup itself is left for the caller to
        /// delete. Throws if the backup is null or no longer exists.
        /// </summary>
        private void RestoreFile(FileInfo backup)
        {
            if (backup == null)
                throw new ArgumentNullException(nameof(backup));

            if (!backup.Exists)
                throw new FileNotFoundException("The backup cannot be restored because the file does not exist.");

            Logger.GetLogger(this).Debug("Restore old license file");

            string restoredFilename = backup.FullName.Remove(backup.FullName.Length - 4);
            FileInfo restoredFile = GetFileInfo(restoredFilename);

            if (restoredFile.Exists)
            {
                restoredFile.Attributes = FileAttributes.Normal;
                restoredFile.Delete();
            }

            backup.CopyTo(restoredFilename);
            restoredFile.Refresh();
        }

        #endregion

        #region ReadLicenseFile

        /// <summary>
        /// Reads the whole file and returns it together with the Base64 MD5 of its bytes: 24
        /// characters for the 16-byte hash. That string is stored as LicensePoco.Key for hashed
        /// licenses and serves to find the matching record and the cache entry. A missing file
        /// throws FileNotFoundException.
        /// </summary>
        private byte[] ReadLicenseFile(FileInfo licenseFile, out string md5Hash)
        {
            if (licenseFile == null)
                throw new ArgumentNullException(nameof(licenseFile));

            if (!licenseFile.Exists)
                throw new FileNotFoundException("The license file was not found", licenseFile.Name);

            byte[] fileBytes = null;

            using (FileStream fileStream = licenseFile.OpenRead())
            using (MemoryStream memoryStream = new MemoryStream())
            {
                fileStream.CopyTo(memoryStream);
                fileBytes = memoryStream.ToArray();
            }

            using (MD5 md5 = MD5.Create())
            {
                byte[] md5HashBytes = md5.ComputeHash(fileBytes);
                md5Hash = Convert.ToBase64String(md5HashBytes);
            }

            return fileBytes;
        }

        #endregion

        #region ApplyLicense

        /// <summary>
        /// Installs new license bytes: backs up and removes the current file, writes the new one,
        /// sets its attributes, then saves the database record keyed by md5Hash. An existing record
        /// with that key is reused, so reapplying the same file only updates its name. Any
        /// exception in these steps is logged, the result becomes false and the backup is restored;
        /// the backup is deleted on both paths.
        /// </summary>
        internal bool ApplyLicense(DaoLicense daoLicense, string filename, byte[] licenseFileBytes, string md5Hash)
        {
            bool result = true;

            FileInfo licenseFile = GetFileInfo(LicenseFileName);
            FileInfo backup = BackupFile(licenseFile);

            try
            {
                Logger.GetLogger(this).Debug("Write new license file");

                // BackupFile has already deleted any previous file, so OpenOrCreate creates a new
                // one and no old bytes remain past the new length.
                using (FileStream fileStream = licenseFile.Open(FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                using (MemoryStream memoryStream = new MemoryStream(licenseFileBytes))
                {
                    memoryStream.CopyTo(fileStream);
                    fileStream.Flush();
                }

                licenseFile.Attributes = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Compressed | FileAttributes.Encrypted;

                LicensePoco license = daoLicense.GetFromKey(md5Hash) ?? new LicensePoco { CreateDate = DateTime.UtcNow };
                license.Name = filename;
                license.Key = md5Hash;

                daoLicense.SaveOrUpdate(license);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
                result = false;
            }

            if (backup != null && backup.Exists)
            {
                if (!result) RestoreFile(backup);

                backup.Attributes = FileAttributes.Normal;
                backup.Delete();
            }

            return result;
        }

        #endregion

        #region ExtractLicensesInfo

        /// <summary>
        /// Lists every license record for reporting. Legacy records are decoded from their own
        /// keys. Hashed records all receive the quantity, level and expiry of the file on disk, the
        /// only one read here. With no readable current license those fields keep their defaults: 0
        /// seats, null expiry, level Free.
        /// </summary>
        internal IList<ManagerInfo.LicenseInfo> ExtractLicensesInfo(DaoLicense daoLicense)
        {
            IList<ManagerInfo.LicenseInfo> licensesInfo = new List<ManagerInfo.LicenseInfo>();

            daoLicense.GetLicenses(out LicensePoco[] legacyLicenses, out LicensePoco[] hashedLicenses);

            foreach (LicensePoco licensePoco in legacyLicenses)
            {
                ManagerInfo.LicenseInfo info = new ManagerInfo.LicenseInfo
                {
                    LicenseKey = licensePoco.Key,
                    LicenseName = licensePoco.Name,
                    CreateDate = licensePoco.CreateDate,
                    SeatsQuantity = ExtractSeatsQuantity(licensePoco),
                    RegistrationLevel = ExtractRegistrationLevel(licensePoco),
                    ExpirationDate = DateTime.MaxValue
                };

                licensesInfo.Add(info);
            }

            LicenseInfo currentLicense = GetCurrentLicense(hashedLicenses, out LicensePoco currentlicensePoco);
            foreach (LicensePoco licensePoco in hashedLicenses)
            {
                ManagerInfo.LicenseInfo info = new ManagerInfo.LicenseInfo
                {
                    LicenseKey = licensePoco.Key,
                    LicenseName = licensePoco.Name,
                    CreateDate = licensePoco.CreateDate
                };

                if (currentLicense != null)
                {
                    info.SeatsQuantity = currentLicense.Quantity;
                    info.RegistrationLevel = currentLicense.RegistrationLevel;
                    info.ExpirationDate = currentLicense.ExpirationDate;
                    // Reference comparison works because currentlicensePoco is the very element
                    // SingleOrDefault picked from this same hashedLicenses array.
                    info.CurrentlyApplied = ReferenceEquals(licensePoco, currentlicensePoco);
                }

                licensesInfo.Add(info);
            }

            return licensesInfo;
        }

        #endregion

        #region GetManagerIdentifier

        /// <summary>
        /// Computes the identifier once from UtilsWMI.GenerateGuidFromSid applied to
        /// UtilsWMI.GetSid() and keeps it in the static field. It is the PBKDF2 password in
        /// DecryptLicenseInfo, so a different value leaves existing license files undecryptable.
        /// </summary>
        internal Guid GetManagerIdentifier()
        {
            if (_managerIdentifier == Guid.Empty)
                _managerIdentifier = Common.Windows.UtilsWMI.GenerateGuidFromSid(Common.Windows.UtilsWMI.GetSid());

            return _managerIdentifier;
        }

        #endregion

        #region GetPublicKey

        internal RSAParameters GetPublicKey()
        {
            return _publicKey;
        }

        #endregion

        #region GetCurrentLicense

        /// <summary>
        /// Same lookup, with the matched record discarded.
        /// </summary>
        internal LicenseInfo GetCurrentLicense(IEnumerable<LicensePoco> hashedLicenses)
        {
            return GetCurrentLicense(hashedLicenses, out LicensePoco _);
        }

        /// <summary>
        /// Returns the applied license only when license.dat exists, its MD5 matches exactly one
        /// hashed record, and the file decrypts and passes the checks; otherwise it returns null
        /// and logs the error. A cached result for the same hash is reused without decrypting or
        /// checking again. Duplicate matching records make SingleOrDefault throw, which is caught
        /// here. The out record is null after an exception but stays set when the record matched
        /// and decryption failed.
        /// </summary>
        private LicenseInfo GetCurrentLicense(IEnumerable<LicensePoco> hashedLicenses, out LicensePoco license)
        {
            LicenseInfo licenseInfo = null;

            try
            {
                FileInfo licenseFile = GetFileInfo(LicenseFileName);
                byte[] licenseFileArray = ReadLicenseFile(licenseFile, out string md5Hash);

                license = hashedLicenses.SingleOrDefault(x => x.Key == md5Hash);
                if (license != null)
                {
                    if (_lastReadLicenseFile == md5Hash && _lastReadLicenseInfo != null)
                    {
                        licenseInfo = _lastReadLicenseInfo;
                    }
                    else
                    {
                        LicenseInfo info = ExtractLicenseInfo(licenseFileArray);
                        if (info != null)
                        {
                            licenseInfo = _lastReadLicenseInfo = info;
                            _lastReadLicenseFile = md5Hash;
                        }
                        else
                        {
                            Logger.GetLogger(this).Error("An error occurs while decrypting the license file!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("An error occurs while getting the current applied license!", ex);
                license = null;
            }

            return licenseInfo;
        }

        #endregion

        #endregion

        #endregion
    }
}
