namespace Miletia.Common.Utils
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Globalization;
    using System.IdentityModel.Tokens.Jwt;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Management;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security;
    using System.Security.Claims;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web;
    using Api;
    using Command;
    using Commands;
    using Agent;
    using Models;
    using Adapter;
    using Newtonsoft.Json;
    using Serialization;
    using Logging;
    using Microsoft.IdentityModel.Tokens;

    public static class Utils
    {
        private static readonly ILogger _logger = Logger.GetLogger(typeof(Utils));

        private static readonly string PasswordHash = "PLACEHOLDER_PASSWORD";
        private static readonly string SaltKey = "PLACEHOLDER_SALT";
        private static readonly string VIKey = "PLACEHOLDER_IV01";
        private static readonly string VectorKey = "PLACEHOLDER_IV02";
        private static readonly string PassPhrase = "PLACEHOLDER_PASSPHRASE";

        /// <summary>
        /// Gets the unix minimum date time.
        /// </summary>
        public static DateTime UnixMinimumDateTime { get; } = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Determines whether [is local] [the specified ip address].
        /// </summary>
        /// <param name="ipAddress">The ip address.</param>
        /// <returns>
        ///   <c>true</c> if [is local] [the specified ip address]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsLocal(this IPAddress ipAddress)
        {
            return ipAddress.ToString() == "127.0.0.1";
        }

        /// <summary>
        /// Get the localization pattern files to process. Wildcards [*] are authorized.
        /// </summary>
        /// <value>
        /// The pattern localization files.
        /// </value>
        public static IList<string> PatternLocalizationFiles { get; set; } = new List<string> { "*" };

#pragma warning disable RECS0165

        /// <summary>
        /// Gets the current platform.
        /// </summary>
        /// <value>
        /// The current platform.
        /// </value>
        public static OperatingSystem CurrentPlatform => Environment.OSVersion;

        /// <summary>
        /// Gets the windows directory.
        /// </summary>
        /// <value>
        /// The windows directory.
        /// </value>
        public static DirectoryInfo WindowsDirectory { get; } = new DirectoryInfo(Environment.ExpandEnvironmentVariables(@"%WINDIR%"));
#pragma warning restore RECS0165

        /// <summary>
        /// Formats the physical address.
        /// </summary>
        /// <param name="physicalAddress">The physical address.</param>
        /// <returns></returns>
        public static string FormatPhysicalAddress(PhysicalAddress physicalAddress)
        {
            var res = string.Empty;
            if (physicalAddress != null && !string.IsNullOrEmpty(physicalAddress.ToString()))
            {
                var address = physicalAddress.ToString();
                if (address.Length == 12)
                {
                    for (var i = 0; i < 12; i += 2)
                    {
                        res = res + address.Substring(i, 2) + ":";
                    }

                    res = res.Substring(0, res.Length - 1);
                }
            }

            if (string.IsNullOrEmpty(res))
            {
                res = "00:00:00:00:00:00";
            }

            return res;
        }

        /// <summary>
        /// Path to the ActiveDirectory
        /// </summary>
        /// <param name="domainName"></param>
        /// <returns></returns>
        public static string GetDomainPath(string domainName)
        {
            var first = true;
            var builder = new StringBuilder();
            var labels = domainName.Split('.');
            foreach (var label in labels)
            {
                if (first)
                {
                    builder.Append("DC=");
                    first = false;
                }
                else
                {
                    builder.Append(",DC=");
                }

                builder.Append(label);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Removes the special characters from the specified str.
        /// </summary>
        /// <param name="str">The STR.</param>
        /// <returns></returns>
        public static string RemoveSpecialCharacters(string str)
        {
            return Regex.Replace(str, @"[^a-zA-Z0-9_.:]+", string.Empty, RegexOptions.Compiled);
        }

        /// <summary>
        /// Determines whether [is IPv4] [the specified ip address].
        /// </summary>
        /// <param name="ipAddress">The ip address.</param>
        /// <returns>
        ///   <c>true</c> if [is IPv4] [the specified ip address]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsIPv4(string ipAddress)
        {
            bool res;
            var ipRegex = @"\b(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b";
            var local = new Regex(ipRegex);
            if (ipAddress == "")
            {
                Logger.GetLogger().Debug("Ip address is empty");
                res = false;
            }
            else
            {
                Logger.GetLogger().Debug("Compare ip {0} with regex {1}", ipAddress, ipRegex);
                res = local.IsMatch(ipAddress) && !ipAddress.StartsWith("169.254");
            }

            return res;
        }

        /// <summary>
        /// Determines whether [is IPv6] [the specified ip address].
        /// </summary>
        /// <param name="ipAddress">The ip address.</param>
        /// <returns>
        ///   <c>true</c> if [is IPv6] [the specified ip address]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsIPv6(string ipAddress)
        {
            return false;
        }

        /// <summary>
        /// Create the json string for a grid
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="pageSize"></param>
        /// <param name="totalRecords"></param>
        /// <param name="page"></param>
        /// <param name="replaceUnderscore"></param>
        /// <returns></returns>
        public static string JsonForJqgrid(DataTable dt, int pageSize, int totalRecords, int page, bool replaceUnderscore=true)
        {
            const char B = '\t';
            const char R = '\r';
            const char N = '\n';
            const char F = '\0';
            const char Q = '\"';

            var totalPages = (int)Math.Ceiling(totalRecords / (float)pageSize);

            var jsonString = new StringBuilder();
            jsonString.Append("{");
            jsonString.Append("\"total\":\"" + totalPages.ToString() + "\",\"page\":\"" + page.ToString() + "\",\"records\":\"" + totalRecords.ToString() + "\",\"rows\"");
            jsonString.Append(":[");
            for (var i = 0; i < dt.Rows.Count; i++)
            {
                jsonString.Append("{\"id\":\"" + i.ToString() + "\",\"cell\":[");
                for (var j = 0; j < dt.Columns.Count; j++)
                {
                    jsonString.Append("\"");
                    if (replaceUnderscore)
                        jsonString.Append(dt.Rows[i][j].ToString().Trim().Replace("\\", "\\\\").Replace(Q, ' ').Replace(B, ' ').Replace(R, ' ').Replace(N, ' ').Replace(F, ' ').Replace("_", " "));
                    else
                        jsonString.Append(dt.Rows[i][j].ToString().Trim().Replace("\\", "\\\\").Replace(Q, ' ').Replace(B, ' ').Replace(R, ' ').Replace(N, ' ').Replace(F, ' '));
                    jsonString.Append("\",");
                }
                jsonString.Remove(jsonString.Length - 1, 1);
                jsonString.Append("]},");
            }
            if (dt.Rows.Count > 0)
                jsonString.Remove(jsonString.Length - 1, 1);
            jsonString.Append("]");
            jsonString.Append("}");
            return jsonString.ToString();
        }

        /// <summary>
        /// Create the json string for grid inventory
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <param name="totalRecords">The total records.</param>
        /// <param name="page">The page.</param>
        /// <param name="replaceUnderscore"></param>
        /// <returns>
        /// Json formated string
        /// </returns>
        public static string JsonForJqgridInventory(DataTable dt, int pageSize, int totalRecords, int page, bool replaceUnderscore=true)
        {
            const char B = '\t';
            const char R = '\r';
            const char N = '\n';
            const char F = '\0';
            const char Q = '\"';

            var totalPages = (int)Math.Ceiling(totalRecords / (float)pageSize);

            var jsonString = new StringBuilder();
            jsonString.Append("{");
            jsonString.Append("\"total\":\"" + totalPages.ToString() + "\",\"page\":\"" + page.ToString() + "\",\"records\":\"" + totalRecords.ToString() + "\",\"rows\"");
            jsonString.Append(":[");
            for (var i = 0; i < dt.Rows.Count; i++)
            {
                jsonString.Append("{");
                for (var j = 0; j < dt.Columns.Count; j++)
                {
                    jsonString.Append(string.Format("\"{0}\":", dt.Columns[j].ColumnName));
                    jsonString.Append("\"");
                    if (replaceUnderscore)
                        jsonString.Append(dt.Rows[i][j].ToString().Trim().Replace("\\", "\\\\").Replace(Q, ' ').Replace(B, ' ').Replace(R, ' ').Replace(N, ' ').Replace(F, ' ').Replace("_", " "));
                    else
                        jsonString.Append(dt.Rows[i][j].ToString().Trim().Replace("\\", "\\\\").Replace(Q, ' ').Replace(B, ' ').Replace(R, ' ').Replace(N, ' ').Replace(F, ' '));
                    jsonString.Append("\",");
                }
                jsonString.Remove(jsonString.Length - 1, 1);
                jsonString.Append("},");
            }
            if (dt.Rows.Count > 0)
                jsonString.Remove(jsonString.Length - 1, 1);
            jsonString.Append("]");
            jsonString.Append("}");
            return jsonString.ToString();
        }

        /// <summary>
        /// Saves the state of the write filter.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="path">The path.</param>
        public static void SaveWriteFilterState(ICommand<IModelCommand> command, string path)
        {
            var result = Serializer.GetSerializer().Serialize(command);
            using (var stream = new FileStream(path + "WriteFilterState.xml", FileMode.Create))
            {
                stream.Write(result, 0, result.Length);
                stream.Close();
            }
        }

        /// <summary>
        /// Sets the assembly current directory.
        /// </summary>
        /// <returns></returns>
        public static string SetCurrentDirectoryFromAssembly()
        {
            // MonoDevelop sometimes shadow copies the assembly before executing it
            // That's why we need to get back to the original directory 
            var codeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;
            // ReSharper disable once AssignNullToNotNullAttribute
            var directory = Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(codeBase).Path));
            if (!string.IsNullOrEmpty(directory))
            {
                Environment.CurrentDirectory = directory;
            }

            return Environment.CurrentDirectory;
        }

        /// <summary>
        /// Hosts the is available.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns>true if host is available</returns>
        public static bool HostIsAvailable(string url)
        {
            var result = false;
            try
            {
                var uri = new Uri(url);
                PingReply reply;
                using (var ping = new Ping())
                {
                    reply = ping.Send(uri.Host);
                }

                if (reply != null) result = reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                Logger.GetLogger().Info("Host {0} isn't available", url);
                // No network available is considered as PingException
            }

            return result;
        }

        /// <summary>
        /// Formats the size.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <returns></returns>
        public static string FormatSize(string size)
        {
            var result = size;
            if (decimal.TryParse(size, out decimal number))
            {
                result = FormatSize(number);
            }

            return result;
        }

        /// <summary>
        /// Formats the size.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <returns></returns>
        public static string FormatSize(this decimal size)
        {
            var sizes = new[] { "DataSize_Extension", "DataSize_Extension_Kilo", "DataSize_Extension_Mega", "DataSize_Extension_Giga", "DataSize_Extension_Tera" };
            int order;
            for (order = 0; size / 1024 >= 1 && order < sizes.Length - 1; order++)
            {
                size = Math.Round(100 * size / 1024) / 100;
            }

            return string.Format("{0} {1}", size, Localization.Instance[sizes[order]]);
        }

        /// <summary>
        /// Formats the speed.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <param name="seconds">The seconds.</param>
        /// <returns></returns>
        public static string FormatSpeed(this decimal size, double seconds)
        {
            if (seconds <= 0)
            {
                return Localization.Instance["Common_NotApplicable"];
            }

            var sizes = new[] { "DataSize_Extension", "DataSize_Extension_Kilo", "DataSize_Extension_Mega", "DataSize_Extension_Giga", "DataSize_Extension_Tera" };
            int order;
            for (order = 0; size / 1024 >= 1 && order < sizes.Length - 1; order++)
            {
                size = Math.Round(100 * size / 1024) / 100;
            }

            var speed = size / (decimal)seconds;
            return string.Format("{0:F1} {1}/s", speed, Localization.Instance[sizes[order]]);
        }

        /// <summary>
        /// Replaces the in file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="searchText">The search text.</param>
        /// <param name="replaceText">The replace text.</param>
        public static void ReplaceInFile(string filePath, string searchText, string replaceText)
        {
            string content;
            using (var reader = new StreamReader(filePath))
            {
                content = reader.ReadToEnd();
            }

            content = Regex.Replace(content, searchText, replaceText);

            using (var writer = new StreamWriter(filePath))
            {
                writer.Write(content);
            }
        }

        /// <summary>
        /// Get the administrators group name for current platform.
        /// </summary>
        /// <returns></returns>
        public static string GetAdministratorsGroupName()
        {
            return ((NTAccount)new SecurityIdentifier("S-1-5-32-544").Translate(typeof(NTAccount))).Value.Split('\\')[1];
        }

        /// <summary>
        /// Get the users group name for current platform.
        /// </summary>
        /// <returns></returns>
        public static string GetUserGroupName()
        {
            return ((NTAccount)new SecurityIdentifier("S-1-5-32-545").Translate(typeof(NTAccount))).Value.Split('\\')[1];
        }

        /// <summary>
        /// Encrypt on local machine
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static string Protect(byte[] data)
        {
            try
            {
                var encryptedData = ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
                return ConvertEncryptedPasswordToString(encryptedData);
            }
            catch (CryptographicException ex)
            {
                Logger.GetLogger(typeof(Utils)).Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Decrypt on local machine
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static string Unprotect(byte[] data)
        {
            try
            {
                var decryptedData = ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
                return Encoding.Unicode.GetString(decryptedData);
            }
            catch (CryptographicException ex)
            {
                Logger.GetLogger(typeof(Utils)).Error(ex);
                return null;
            }
        }

        private static string ConvertEncryptedPasswordToString(byte[] password)
        {
            var sb = new StringBuilder();
            for (var i = 0; i <= password.Length - 1; i++)
            {
                var hex = Convert.ToString(password[i], 16).PadLeft(2, '0').ToUpper();
                sb.Append(hex);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Converts the string to byte array.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Invalid string value in StrToByteArray</exception>
        public static byte[] StrToByteArray(string str)
        {
            if (str.Length == 0)
            {
                throw new Exception("Invalid string value in StrToByteArray");
            }

            byte val;
            var byteArr = new byte[str.Length / 3];
            var i = 0;
            var j = 0;
            do
            {
                val = byte.Parse(str.Substring(i, 3));
                byteArr[j++] = val;
                i += 3;
            }
            while (i < str.Length);
            return byteArr;
        }

        /// <summary>
        /// Bytes to string.
        /// </summary>
        /// <param name="byteArr">The byte arr.</param>
        /// <returns></returns>
        public static string ByteArrToString(byte[] byteArr)
        {
            string tempStr = "";
            for (int i = 0; i <= byteArr.GetUpperBound(0); i++)
            {
                byte val = byteArr[i];
                if (val < 10)
                    tempStr += "00" + val.ToString();
                else if (val < 100)
                    tempStr += "0" + val.ToString();
                else
                    tempStr += val.ToString();
            }
            return tempStr;
        }

        /// <summary>
        /// Encrypts the string.
        /// </summary>
        /// <param name="plainText">The plain text.</param>
        /// <returns></returns>
        public static string EncryptString(string plainText)
        {

            return string.IsNullOrEmpty(plainText) ? plainText : ByteArrToString(EncryptBytes(Encoding.UTF8.GetBytes(plainText), PassPhrase));
        }

        /// <summary>
        /// Encrypts the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="password">The password.</param>
        /// <exception cref="System.ArgumentNullException">data</exception>
        public static byte[] EncryptBytes(byte[] data, string password)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentNullException("password");
            }

            if (data.Length == 0)
            {
                throw new ArgumentException("data is empty");
            }

            byte[] encryptedData = null;

            var keySize = 256;                                          // can be 192 or 128
            var vector = Encoding.ASCII.GetBytes(VectorKey);

            try
            {
                var derivedKey = new Rfc2898DeriveBytes(password, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(keySize / 8);
                using (var aes = new AesCryptoServiceProvider())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (var cryptoTransformer = aes.CreateEncryptor(derivedKey, vector))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(
                                memoryStream,       // final destination after operations
                                cryptoTransformer,  // the actual mode in which encryption will be done
                                CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(data, 0, data.Length);  // do the encryption
                                cryptoStream.FlushFinalBlock();
                                encryptedData = memoryStream.ToArray();
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Error(ex);
            }

            return encryptedData;
        }


        /// <summary>
        /// Decrypts the string.
        /// </summary>
        /// <param name="cipherText">The cipher text.</param>
        /// <returns></returns>
        /// <exception cref="CryptographicException">Unable to decrypt the string</exception>
        public static string DecryptString(string cipherText)
        {
            try
            {
                if (string.IsNullOrEmpty(cipherText))
                {
                    return cipherText;
                }

                var bytes = DecryptBytes(StrToByteArray(cipherText), PassPhrase);
                return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Unable to decrypt the string", ex);
            }
        }

        /// <summary>
        /// Tries the decrypt string.
        /// </summary>
        /// <param name="cipherText">The cipher text.</param>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static bool TryDecryptString(string cipherText, out string text)
        {
            try
            {
                text = DecryptString(cipherText);
                return true;
            }
            catch
            {
                text = null;
                return false;
            }
        }

        /// <summary>
        /// Decrypts the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="password">The password.</param>
        /// <exception cref="System.ArgumentNullException">data</exception>
        public static byte[] DecryptBytes(byte[] data, string password)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentNullException("password");
            }

            if (data.Length == 0)
            {
                throw new ArgumentException("data is empty");
            }

            byte[] decryptedData = null;

            var keySize = 256;                                          // can be 192 or 128
            var vector = Encoding.ASCII.GetBytes(VectorKey);
            var derivedKey = new Rfc2898DeriveBytes(password, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(keySize / 8);
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Mode = CipherMode.CBC;

                using (var cryptoTransformer = aes.CreateDecryptor(derivedKey, vector))
                {
                    using (var memoryStream = new MemoryStream(data))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransformer, CryptoStreamMode.Read))
                        {
                            var plainTextBytes = new byte[data.Length];
                            var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                            decryptedData = plainTextBytes.Take(decryptedByteCount).ToArray();
                        }
                    }
                }
            }

            return decryptedData;
        }

        /// <summary>
        /// Converts the encrypted password string to bytes.
        /// </summary>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        public static byte[] ConvertEncryptedPasswordStringToBytes(string password)
        {
            return StringToByteArray(password);
        }

        /// <summary>
        /// Generates a simple hash code from the first and last characters and the length of the string.
        /// </summary>
        /// <param name="original"></param>
        /// <returns></returns>
        public static int GetHashCode(string original)
        {
            var ret = 0;
            if (original == null)
                return 0;
            var len = original.Length;
            if (len > 0)
            {
                char ch = original[0];
                char ch2 = original[len - 1];
                int num = ch + len;
                ret = (82 * num) + ch2 + len;
            }
            return ret;
        }

        /// <summary>
        /// Strings to byte array.
        /// </summary>
        /// <param name="hex">The hex.</param>
        /// <returns></returns>
        private static byte[] StringToByteArray(string hex)
        {
            var length = hex.Length;
            var bytes = new byte[length / 2];
            for (var i = 0; i < length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// Waits the until port is free.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static bool WaitUntilPortIsFree(int port, int timeout = int.MaxValue)
        {
            Logger.GetLogger().Debug("Begin WaitUntilPortIsFree");
            bool result = true;
            try
            {
                DateTime start = DateTime.Now;
                DateTime end = start.AddMinutes(timeout);
                do
                {
                    result = true;
                    IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                    IPEndPoint[] ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();
                    foreach (IPEndPoint endpoint in ipEndPoints)
                    {
                        if (endpoint.Port == port)
                        {
                            Logger.GetLogger().Debug("Port {0} already in use", port);
                            result = false;
                            break;
                        }
                    }

                    if (result)
                    {
                        break;
                    }
                    Thread.Sleep(30 * 1000);
                }
                while (DateTime.Now < end);
                Logger.GetLogger().Debug("End of WaitUntilPortIsFree, port is free = {0}", result);
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Extracts the version number.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        public static Version ExtractVersionNumber(string input)
        {
            var regex = new Regex(@"(?<version>(?:\d+\.)+\d+)");
            var match = regex.Match(input);
            if (match.Success)
            {
                var value = match.Groups["version"]?.Value;
                if (value != null && Version.TryParse(value, out var version))
                {
                    return version;
                }
            }

            return null;
        }


        /// <summary>
        /// Extracts the version number.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="useFilename">if set to <c>true</c> [use filename].</param>
        /// <returns></returns>
        public static Version ExtractVersionNumber(this FileInfo file, bool useFilename = false)
        {
            if (!file.Exists)
            {
                return null;
            }

            if (useFilename)
            {
                return ExtractVersionNumber(file.Name);
            }

            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(file.FullName);

                return !Version.TryParse(versionInfo.FileVersion, out var version) ? null : version;
            }
            catch
            {
                return ExtractVersionNumber(file.Name);
            }
        }

        /// <summary>
        /// Deep clone an object
        /// </summary>
        public static T Clone<T>(this T original)
        {
            try
            {
                using (Stream stream = new MemoryStream())
                {
                    var formatter = new BinaryFormatter();
                    formatter.Serialize(stream, original);
                    stream.Seek(0, SeekOrigin.Begin);
                    return (T)formatter.Deserialize(stream);
                }
            }
            catch(Exception ex)
            {
                Logger.GetLogger(typeof(T)).Error(string.Format("Unable to clone object of type {0}", typeof(T)), ex);
                throw;
            }
        }

        /// <summary>
        /// Determines if the string has diacritics (accent marks).
        /// </summary>
        /// <param name="text"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public static bool HasDiacritics(this string text, out int position)
        {
            var normalizedString = text.Normalize(NormalizationForm.FormD);

            for (var i = 0; i < normalizedString.Length; i++)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(normalizedString[i]) == UnicodeCategory.NonSpacingMark)
                {
                    position = i - 1;
                    return true;
                }
            }
            position = -1;
            return false;
        }

        /// <summary>
        /// Gets the localization files. Lookup the localization directory from current CurrentDirectory, AssemblyExecuting location, from HTTPContext, or from parent directory.
        /// This method is useful to show message code
        /// </summary>
        /// <returns></returns>
        public static IList<string> GetLocalizationFilesPath()
        {
            var paths = new List<string>();

            var discoveryPaths = new List<string>();
            if (HttpContext.Current != null)
            {
                discoveryPaths.Add(Path.Combine(HttpContext.Current.Server.MapPath("/"), "Localization"));
                discoveryPaths.Add(Path.Combine(Path.Combine(HttpContext.Current.Server.MapPath("/"), "bin"), "Localization"));
            }
            discoveryPaths.Add(Path.Combine(Environment.CurrentDirectory, "Localization"));
            discoveryPaths.Add(Path.Combine(SetCurrentDirectoryFromAssembly(), "Localization"));
            var parentDirectory = new DirectoryInfo(SetCurrentDirectoryFromAssembly());
            if (parentDirectory.Exists)
            {
                discoveryPaths.Add(Path.Combine(Path.Combine(parentDirectory.Parent.Parent.FullName, "Web"), "Localization"));
            }

            foreach (var discoveryPath in discoveryPaths)
            {
                if (Directory.Exists(discoveryPath))
                {
                    if (!paths.Contains(discoveryPath))
                    {
                        paths.Add(discoveryPath);
                    }
                }
            }

            return paths;
        }

        public enum PulseFrequency
        {
            reactive, normal, eco
        }

        /// <summary>
        /// Calculates the pulse frequency.
        /// </summary>
        /// <param name="numberOfDevices">The number of devices.</param>
        /// <param name="frequency">The frequency.</param>
        /// <param name="isCustom">if set to <c>true</c> [is custom].</param>
        /// <param name="customValue">The custom value.</param>
        /// <returns></returns>
        public static int CalculatePulseFrequency(int numberOfDevices, int frequency, bool isCustom, int customValue)
        {
            var pulseFrequency = 0;
            var frequencyLevel = (PulseFrequency)frequency;
            if (isCustom)
            {
                pulseFrequency = customValue;
            }
            else
            {
                switch (frequencyLevel)
                {
                    case PulseFrequency.reactive:
                        pulseFrequency = (numberOfDevices * 15) / 100; //15% devices/hours
                        break;
                    case PulseFrequency.normal:
                        pulseFrequency = (numberOfDevices * 22) / 100; //22% devices/hours
                        break;
                    case PulseFrequency.eco:
                        pulseFrequency = (numberOfDevices * 30) / 100; //30% devices/hours
                        break;
                }
            }

            pulseFrequency = pulseFrequency < 300 ? 300 : pulseFrequency;
            return pulseFrequency;
        }

        public static int CalculatePulseFrequencyUnenrolled(int numberOfDevices, bool isCustom, int customValue)
        {
            var pulseFrequency = (numberOfDevices * 30) / 100;

            if (isCustom && customValue > pulseFrequency)
            {
                pulseFrequency = customValue + ((customValue * 10) / 100);
            }
            pulseFrequency = pulseFrequency < 120 ? 120 : pulseFrequency;

            return pulseFrequency;
        }

        public static IList<string> GetCultures(IList<string> cultures)
        {
            if (cultures != null)
            {
                for (var i = 0; i < cultures.Count; i++)
                {
                    var toFormat = cultures[i];
                    if (toFormat.IndexOf(';') > 0)
                    {
                        cultures[i] = toFormat.Remove(toFormat.IndexOf(';'));
                    }
                }
            }
            else
            {
                cultures = new List<string> { "en" };
            }

            return cultures;
        }

        public static IList<CultureInfo> GetCultureInfos(IList<string> cultures)
        {
            var result = new List<CultureInfo>();
            if (cultures != null)
            {
                foreach (var culture in cultures)
                {
                    var cultureName = culture.IndexOf(';') > 0 ? culture.Remove(culture.IndexOf(';')) : culture;
                    result.Add(CultureInfo.GetCultureInfo(cultureName));
                }
            }
            else
            {
                result.Add(CultureInfo.GetCultureInfo("en"));
            }

            return result;
        }


        /// <summary>
        /// Formats the duration as text.
        /// </summary>
        /// <param name="duration">The duration.</param>
        /// <returns></returns>
        public static string FormatDurationAsText(TimeSpan duration)
        {
            string result = null;
            if (duration.TotalMilliseconds < 2)
            {
                result = "1 " + Localization.Instance["Common_Millisecond_Long"];
            }
            else if (duration.TotalSeconds < 1)
            {
                result = string.Format("{0} {1}", Math.Floor(duration.TotalMilliseconds), Localization.Instance["Common_Milliseconds_Long"]);
            }
            else if (duration.TotalSeconds >= 1 && duration.TotalSeconds < 2)
            {
                result = "1 " + Localization.Instance["Common_Second_Long"];
            }
            else if (duration.TotalMinutes < 1)
            {
                result = string.Format("{0} {1}", Math.Floor(duration.TotalSeconds), Localization.Instance["Common_Seconds_Long"]);
            }
            else if (duration.TotalMinutes >= 1 && duration.TotalMinutes < 2)
            {
                result = "1 " + Localization.Instance["Common_Minute_Long"];
            }
            else if (duration.TotalHours < 1)
            {
                result = string.Format("{0} {1}", Math.Floor(duration.TotalMinutes), Localization.Instance["Common_Minutes_Long"]);
            }
            else if (duration.TotalHours >= 1 && duration.TotalHours < 2)
            {
                result = "1 " + Localization.Instance["Common_Hour_Long"];
            }
            else if (duration.TotalDays < 1)
            {
                result = string.Format("{0} {1}", Math.Floor(duration.TotalHours), Localization.Instance["Common_Hours_Long"]);
            }
            else if (duration.TotalDays >= 1 && duration.TotalDays < 2)
            {
                result = "1 " + Localization.Instance["Common_Day_Long"];
            }
            else if (duration.TotalDays < 30)
            {
                result = string.Format("{0} {1}", Math.Floor(duration.TotalDays), Localization.Instance["Common_Days_Long"]);
            }
            else if (duration.TotalDays >= 30 && duration.TotalDays < 60)
            {
                result = "1 " + Localization.Instance["Common_Month_Long"];
            }
            else if (duration.TotalDays >= 60 && duration.TotalDays < 365)
            {
                result = string.Format("{0} {1}", Math.Floor((duration.TotalDays % 365) / 30), Localization.Instance["Common_Months_Long"]);
            }
            else if (duration.TotalDays >= 365 && duration.TotalDays < 730)
            {
                result = "1 " + Localization.Instance["Common_Year_Long"];
            }
            else if (duration.TotalDays > 730)
            {
                result = string.Format("{0} {1}", Math.Floor(duration.TotalDays / 365), Localization.Instance["Common_Years_Long"]);
            }
            return result;
        }

        public class Description : Attribute
        {
            public string Text;

            public Description(string text)
            {
                Text = text;
            }
        }


        public static string GetDescription(Enum en)
        {
            var type = en.GetType();

            var memInfo = type.GetMember(en.ToString());

            if (memInfo != null && memInfo.Length > 0)
            {
                var attrs = memInfo[0].GetCustomAttributes(typeof(Description), false);

                if (attrs != null && attrs.Length > 0)
                {
                    return ((Description)attrs[0]).Text;
                }
            }

            return en.ToString();
        }

        /// <summary>
        /// Gets the hash.
        /// </summary>
        /// <param name="algorithmType">The algorithm.</param>
        /// <param name="file">The file path.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="FileNotFoundException"></exception>
        private static byte[] GetHash(HashAlgorithmType algorithmType, FileInfo file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            if (!file.Exists)
            {
                throw new FileNotFoundException("Unable to get file thumbprint", file.FullName);
            }
            using (var fileStream = file.Open(FileMode.Open, FileAccess.Read))
            {
                using (var algorithm = CreateAlgorithm(algorithmType))
                {
                    return algorithm.ComputeHash(fileStream);
                }
            }
        }

        public static bool IsFileLocked(string file)
        {
            if (!File.Exists(file))
                return false; // existence won't be checked by caller

            try
            {
                var fi = new FileInfo(file);

                using (fi.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException e)
            {
                return true;
            }            
        }

        /// <summary>
        /// Gets the thumbprint.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="algorithmType">The algorithm.</param>
        /// <returns></returns>
        public static string GetThumbprint(FileInfo file, HashAlgorithmType algorithmType)
        {
            var hash = GetHash(algorithmType, file);
            return string.Join(string.Empty, hash.Select(x => string.Format("{0:x2}", x)));
        }

        public static string EncryptPassWord(string plainText)
        {
            var pwdEncrypted = "";
            if (!string.IsNullOrEmpty(plainText))
            {
                var clearBytes = Encoding.UTF8.GetBytes(plainText);
                var pdb = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey));
                var key = pdb.GetBytes(32);
                var symmetricKey = new AesCryptoServiceProvider() { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
                var encryptor = symmetricKey.CreateEncryptor(key, Encoding.ASCII.GetBytes(VIKey));
                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(clearBytes, 0, clearBytes.Length);
                        csEncrypt.FlushFinalBlock();
                    }
                    pwdEncrypted = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
            return pwdEncrypted;
        }

        public static bool TryDecryptPassword(string encryptedPassword, out string decryptedPassword)
        {
            try
            {
                decryptedPassword = DecryptPassWord(encryptedPassword);

                return true;
            }
            catch (Exception)
            {
                decryptedPassword = null;
                return false;
            }
        }

        /// <summary>
        /// Decrypts the pass word.
        /// </summary>
        /// <param name="pwdEncrypted">The PWD encrypted.</param>
        /// <returns></returns>
        public static string DecryptPassWord(string pwdEncrypted)
        {
            var passwordDecrypted = "";
            if (!string.IsNullOrEmpty(pwdEncrypted))
            {
                var encryptedBytes = Convert.FromBase64String(pwdEncrypted);
                var pdb = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey));
                var key = pdb.GetBytes(32);
                var symmetricKey = new AesCryptoServiceProvider() { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
                var decryptor = symmetricKey.CreateDecryptor(key, Encoding.ASCII.GetBytes(VIKey));
                using (var msDecrypt = new MemoryStream(encryptedBytes))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        var byteDecrypted = new byte[encryptedBytes.Length];
                        var readBytes = csDecrypt.Read(byteDecrypted, 0, byteDecrypted.Length);
                        passwordDecrypted = Encoding.UTF8.GetString(byteDecrypted, 0, readBytes);
                        passwordDecrypted = passwordDecrypted.TrimEnd('\0');
                    }
                }
            }

            return passwordDecrypted;
        }



        public static object[] GetFormattedFileSize(double size)
        {
            object[] sizeAndUnit = new object[2];
            var sizeText = string.Format("{0}", size);
            var wholeSizeText = string.Format("{0}", (long)size);
            var i = 1;
            while (wholeSizeText.Length > 3)
            {

                size = size / 1024;
                size = (double)Math.Round(Convert.ToDecimal(size * 10)) / 10;
                sizeText = string.Format("{0}", size);
                wholeSizeText = string.Format("{0}", (long)size);
                i++;
            }

            sizeAndUnit[0] = sizeText;
            sizeAndUnit[1] = (Unit)Enum.Parse(typeof(Unit), string.Format("{0}", i));
            return sizeAndUnit;
        }

        /// <summary>
        /// Gets the objects extends. We will search all assemblies
        /// </summary>
        /// <typeparam name="T">TYpe of object to search</typeparam>
        /// <returns></returns>
        public static IList<T> GetObjectsExtends<T>() where T : class
        {
            IList<T> result = new List<T>();
            var type = typeof(T);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (var loadedType in assembly.GetTypes())
                {
                    if (loadedType.IsSubclassOf(type))
                    {
                        if (Activator.CreateInstance(loadedType) is T instance)
                            result.Add(instance);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a shortcut to start the directory. Requires to be admin
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="target"></param>
        public static void CreateJunction(string directory, string target)
        {
            try
            {
                if (Directory.Exists(target) && Directory.GetParent(directory).Exists)
                {
                    Logger.GetLogger().Info("Create junction : {0} <==> {1}", directory, target);
                    Process.Start("cmd.exe", string.Format(@"/c mklink /J ""{0}"" ""{1}""", directory, target));
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Error(ex);
            }
        }

        /// <summary>
        /// Returns a date time with day month and year from the supplied date,
        /// with the seconds and milliseconds which is virtually included.
        /// </summary>
        /// <param name="datetime">The date time.</param>
        /// <returns></returns>
        public static DateTime GetPreciseDate(this DateTime datetime)
        {
            DateTime result = new DateTime(datetime.Date.Ticks, DateTimeKind.Utc)
                .AddHours(datetime.Hour)
                .AddMinutes(datetime.Minute)
                .AddSeconds(datetime.Second);
            return result;
        }

        /// <summary>
        /// Ensures the date time is converted to universal time with preservation of the minutes and seconds. Will assume the specified type if date time has Kind set to unspecified.
        /// </summary>
        /// <param name="datetime">The datetime.</param>
        /// <param name="assumedKind">The kind to assume if date has unspecified kind.</param>
        /// <returns></returns>
        public static DateTime GetUTC(this DateTime datetime, DateTimeKind assumedKind = DateTimeKind.Local)
        {
            switch (datetime.Kind)
            {
                case DateTimeKind.Utc:
                    return datetime;
                case DateTimeKind.Local:
                    return datetime.ToUniversalTime();
                default: //Unspecified
                    return DateTime.SpecifyKind(datetime, assumedKind).ToUniversalTime();
            }
        }

        /// <summary>
        /// Creates the model error.
        /// </summary>
        /// <param name="messageNumber">The message number.</param>
        /// <param name="messageParams">The message params.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static ModelError CreateModelError(int messageNumber, params object[] messageParams)
        {
            if (messageNumber < 0)
            {
                throw new ArgumentNullException("messageNumber");
            }

            var error = new ModelError
            {
                MessageNumber = messageNumber
            };

            var localizationKey = string.Format("Model_0x{0:X8}", messageNumber);
            error.Message = Localization.Instance[localizationKey];

            if (messageParams != null && messageParams.Length > 0)
            {
                error.MessageParams = new string[messageParams.Length];
                for (var i = 0; i < messageParams.Length; i++)
                {
                    error.MessageParams[i] = messageParams[i].ToString();
                }

                try
                {
                    error.Message = string.Format(error.Message, messageParams);
                }
                catch (Exception ex)
                {
                    Logger.GetLogger().Debug("Unable to format localized model error (" + localizationKey + ")...", ex);
                }
            }

            return error;
        }

        /// <summary>
        /// Adds the localized message.
        /// </summary>
        /// <typeparam name="T">Type of model</typeparam>
        /// <param name="model">The model.</param>
        /// <param name="messageNumber">The message Code.</param>
        /// <param name="messageParams">The message parameters.</param>
        /// <exception cref="ArgumentNullException">
        /// model
        /// or
        /// messageNumber
        /// </exception>
        public static void AddLocalizedMessage<T>(T model, int messageNumber, params object[] messageParams) where T : IModel
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            if (messageNumber < 0)
            {
                throw new ArgumentNullException("messageNumber");
            }

            model.MessageNumber = messageNumber;
            var localizationKey = string.Format("Model_0x{0:X8}", messageNumber);
            model.Message = Localization.Instance[localizationKey];

            if (messageParams != null && messageParams.Length > 0)
            {
                model.MessageParams = new string[messageParams.Length];
                for (var i = 0; i < messageParams.Length; i++)
                {
                    model.MessageParams[i] = messageParams[i].ToString();
                }

                try
                {
                    model.Message = string.Format(model.Message, messageParams);
                }
                catch(Exception ex)
                {
                    Logger.GetLogger().Debug("Unable to format localized message (" + localizationKey + ")...", ex);
                }
            }
        }

        /// <summary>
        /// Sets the thread name.
        /// </summary>
        /// <param name="name">The name.</param>
        public static void SetThreadName(string name)
        {
            if (string.IsNullOrWhiteSpace(Thread.CurrentThread.Name))
            {
                Thread.CurrentThread.Name = name;
            }
        }

        /// <summary>
        /// <see cref="ExtractRepeaterId(string)"/>
        /// </summary>
        /// <param name="buffer">The buffer to read the repeater id from.</param>
        /// <exception cref="Exception">Unable to get the repeater ID</exception>
        /// <returns>Return the ID of the repeater</returns>
        public static string ExtractRepeaterId(byte[] buffer)
        {
            var ascii = Encoding.ASCII.GetString(buffer);
            Logger.GetLogger().Info("RAW Repeater ID from buffer is: " + ascii);
            return ExtractRepeaterId(ascii);
        }

        /// <summary>
        /// Extracts the repeater ID from the string
        /// </summary>
        /// <param name="id">The string to get the id from</param>
        /// <returns></returns>
        /// <exception cref="Exception">
        /// Unable to get the repeater ID
        /// or
        /// The found repeater ID doesn't have 8 chars.
        /// </exception>
        public static string ExtractRepeaterId(string id)
        {
            var repeaterIdMatch = Regex.Match(id, "^(?>ID:)?(?<RepeaterID>.*)$");
            if (!repeaterIdMatch.Success)
            {
                throw new Exception("Unable to get the repeater ID");
            }

            var repeaterId = repeaterIdMatch.Groups["RepeaterID"].Value;
            if (repeaterId.Length != 8)
            {
                throw new Exception("The found repeater ID doesn't have 8 chars.");
            }

            return repeaterId;
        }

        /// <summary>
        /// Creates an API key.
        /// </summary>
        /// <param name="length">The length.</param>
        /// <returns>The API key as Base 64.</returns>
        public static string CreateApiKey(int length = 32)
        {
            using (var cryptoProvider = RandomNumberGenerator.Create())
            {
                var buffer = new byte[length];
                cryptoProvider.GetBytes(buffer);
                return Convert.ToBase64String(buffer);
            }
        }

        /// <summary>
        /// Gets an instance of the API request helper to call agent API.
        /// </summary>
        /// <param name="agentService">The agent service.</param>
        /// <param name="apiKey">The API key.</param>
        /// <returns>The API request helper.</returns>
        public static IApiRequestHelper GetApiRequestHelper(this IAgentService agentService, string apiKey = null)
        {
            var managerHandlerUrl = agentService.AgentConfiguration.ManagerHandlerURL;
            var managerUrlString = string.Format("{0}://{1}:{2}", managerHandlerUrl.Scheme, managerHandlerUrl.Host, managerHandlerUrl.Port);
            var proxy = NetworkTools.GetWebProxy(agentService.AgentConfiguration);
            var urlString = managerUrlString + "/api";
            if (!Uri.TryCreate(urlString, UriKind.Absolute, out var baseUri))
            {
                throw new UriFormatException("Unable to create an uri from " + urlString);
            }

            return new ApiRequestHelper(baseUri, proxy, agentService.AgentIdentifier, apiKey ?? agentService.ApiKey);
        }

        /// <summary>
        /// An error code is an hexadecimal representation of the Win32 API last error. For instance the code 0x80070005 represents the following
        /// error message : "Access denied".
        /// </summary>
        /// <param name="errorResult">The error code as integer (__HRESULT__).</param>
        /// <returns>An instance of exception holding the error message, or null if code does not exist.</returns>
        public static Exception GetExceptionFromHResult(int errorResult)
        {
            if (errorResult == 0)
            {
                return null;
            }

            return Marshal.GetExceptionForHR(errorResult);
        }

        /// <summary>
        /// Gets the current OEM supported encoding.
        /// </summary>
        /// <returns>The one supported by the current culture.</returns>
        public static Encoding GetCurrentCultureEncoding()
        {
            Encoding result = null;
            var codePage = CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
            foreach (var e in Encoding.GetEncodings())
            {
                var encoding = e.GetEncoding();
                if (codePage == encoding.WindowsCodePage &&
                    encoding.EncodingName.Contains("(DOS)"))
                {
                    var utf8Bytes = Encoding.UTF8.GetBytes(encoding.EncodingName);
                    var encodingBytes = encoding.GetBytes(encoding.EncodingName);
                    if (utf8Bytes.SequenceEqual(encodingBytes))
                    {
                        result = encoding;
                        break;
                    }
                }
            }

            return result ?? Encoding.UTF8;
        }

        /// <summary>
        /// Gets the directory from the assembly.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <returns>The directory where the assembly is stored.</returns>
        /// <exception cref="ArgumentNullException">
        /// assembly
        /// </exception>
        private static DirectoryInfo GetDirectory(this Assembly assembly)
        {
            if (assembly == null || string.IsNullOrWhiteSpace(assembly.Location))
            {
                throw new ArgumentNullException("assembly");
            }

            var fileInfo = new FileInfo(assembly.Location);
            return fileInfo.Directory;
        }

        /// <summary>
        /// Gets the databases directory.
        /// </summary>
        /// <returns>The directory which contains all databases.</returns>
        private static DirectoryInfo GetDatabasesDirectory()
        {
            var result = new DirectoryInfo(Path.Combine(GetDirectory(Assembly.GetEntryAssembly()).FullName, "db"));
            if (!result.Exists)
            {
                result.Create();
            }

            return result;
        }

        /// <summary>
        /// Gets the database as file info.
        /// </summary>
        /// <param name="databaseName">Name of the database.</param>
        /// <returns>The database as a <see cref="FileInfo"/> instance.</returns>
        public static FileInfo GetDatabase(string databaseName)
        {
            return new FileInfo(Path.Combine(GetDatabasesDirectory().FullName, databaseName + ".db"));
        }

        /// <summary>
        /// Creates the algorithm.
        /// </summary>
        /// <param name="algorithmType">Type of the algorithm.</param>
        /// <returns>An instance of the hashing algorithm.</returns>
        private static HashAlgorithm CreateAlgorithm(HashAlgorithmType algorithmType)
        {
            HashAlgorithm algorithm;
            switch (algorithmType)
            {
                case HashAlgorithmType.Md5:
                    _logger.Warn("Creation of MD5 algorithm requested !" + Environment.NewLine + Environment.StackTrace);
                    algorithm = MD5.Create();
                    break;
                case HashAlgorithmType.Sha1:
                    _logger.Warn("Creation of SHA1 algorithm requested !" + Environment.NewLine + Environment.StackTrace);
                    algorithm = SHA1.Create();
                    break;
                case HashAlgorithmType.Sha256:
                    algorithm = SHA256.Create();
                    break;
                case HashAlgorithmType.Sha384:
                    algorithm = SHA384.Create();
                    break;
                case HashAlgorithmType.Sha512:
                    algorithm = SHA512.Create();
                    break;
                default:
                    algorithm = SHA256.Create();
                    break;
            }

            return algorithm;
        }

        /// <summary>
        /// Gets the hash.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        /// <exception cref="SerializationException">Unable to create hash: some data are not serializable</exception>
        private static byte[] GetHash(HashAlgorithmType type, params object[] data)
        {
            if (data.Any(x => x == null || !x.GetType().IsSerializable))
            {
                throw new SerializationException("Unable to create hash: some data are not serializable");
            }

            using (var stream = new MemoryStream())
            {
                IFormatter formatter = new BinaryFormatter();
                foreach (var item in data)
                {
                    formatter.Serialize(stream, item);
                }

                return GetHash(stream, type);
            }
        }

        /// <summary>
        /// Gets the hash.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private static byte[] GetHash(MemoryStream stream, HashAlgorithmType type)
        {
            stream.Seek(0, SeekOrigin.Begin);
            using (var algorithm = CreateAlgorithm(type))
            {
                return algorithm.ComputeHash(stream);
            }
        }

        /// <summary>
        /// Gets the hash.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private static byte[] GetHash(byte[] buffer, HashAlgorithmType type)
        {
            using (var algorithm = CreateAlgorithm(type))
            {
                return algorithm.ComputeHash(buffer);
            }
        }

        /// <summary>
        /// Gets the thumbprint as a hexadecimal string.
        /// </summary>
        /// <param name="algorithmType">Type of the algorithm.</param>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static string GetThumbprint(HashAlgorithmType algorithmType, params object[] data)
        {
            var result = GetHash(algorithmType, data);
            return string.Join(string.Empty, result.Select(x => string.Format("{0:x2}", x)));
        }

        /// <summary>
        /// Gets the thumbprint as a hexadecimal string.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="algorithmType">Type of the algorithm.</param>
        /// <returns></returns>
        public static string GetThumbprint(this MemoryStream stream, HashAlgorithmType algorithmType)
        {
            var result = GetHash(stream, algorithmType);
            return string.Join(string.Empty, result.Select(x => string.Format("{0:x2}", x)));
        }

        /// <summary>
        /// Gets the thumbprint as a hexadecimal string.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="algorithmType">Type of the algorithm.</param>
        /// <returns></returns>
        public static string GetThumbprint(this byte[] buffer, HashAlgorithmType algorithmType)
        {
            var result = GetHash(buffer, algorithmType);
            return string.Join(string.Empty, result.Select(x => string.Format("{0:x2}", x)));
        }

        public static string FormatQuantity(int value)
        {
            if (Math.Abs(value) <= 999)
                return (Math.Sign(value) * Math.Abs(value)).ToString();

            return (Math.Sign(value) * Math.Round(Math.Abs(value) / 1000.0, 1)).ToString() + ("k");
        }

        /// <summary>
        /// Gets the checksum of the specified target using a specified hash algorithm.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="target">The target.</param>
        /// <param name="algorithm">The algorithm.</param>
        /// <returns></returns>
        public static string Checksum<T>(this T target, HashAlgorithmType algorithm)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            try
            {
                return GetThumbprint(algorithm, target);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(target).Error("Unable to compute checksum", ex);
                return null;
            }
        }

        /// <summary>
        /// Determines whether the specified file path can be used as a command line argument.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>
        ///   <c>true</c> if the specified file path is a valid command line argument; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="ArgumentNullException">filePath</exception>
        public static bool IsValidFilePath(this string filePath)
        {
            try
            {
                _logger.Debug("Begin IsValidFilePath()");
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    throw new ArgumentNullException(nameof(filePath));
                }

                if (filePath.StartsWith("\"") && filePath.EndsWith("\""))
                {
                    filePath = filePath.Substring(1, filePath.Length - 2);
                }
                else if (filePath.Contains(" "))
                {
                    return false;
                }

                if (filePath.Length == 0)
                {
                    return false;
                }

                var invalidFileNameChars = Path.GetInvalidFileNameChars();
                var fileName = Path.GetFileName(filePath);
                if (fileName.Any(x => invalidFileNameChars.Contains(x)))
                {
                    return false;
                }

                var invalidPathChars = Path.GetInvalidPathChars();
                var directoryName = Path.GetDirectoryName(filePath);
                return string.IsNullOrWhiteSpace(directoryName) || directoryName.All(x => !invalidPathChars.Contains(x));
            }
            finally
            {
                _logger.Debug("End IsValidFilePath()");
            }
        }

        /// <summary>
        /// Starts a process which is detached from the parent process.
        /// </summary>
        /// <param name="process">The parent process.</param>
        /// <param name="startInfo">The start informations.</param>
        public static bool StartDetachedProcess(this Process process, ProcessStartInfo startInfo)
        {
            try
            {
                _logger.Debug("Begin StartDetachedProcess()");
                if (process == null)
                {
                    throw new ArgumentNullException(nameof(process));
                }
                if (startInfo == null)
                {
                    throw new ArgumentNullException(nameof(startInfo));
                }

                var accessToken = IdentityUtils.GetAccessToken(process);
                var identity = IdentityUtils.GetUser(process);
                _logger.Info($"Start \"{startInfo.FileName}\" {(string.IsNullOrWhiteSpace(startInfo.Arguments) ? "without arguments" : "with arguments \"" + startInfo.Arguments + "\"")} as user : {identity}");
                var result = IdentityUtils.StartProcess(accessToken, startInfo, out _);

                return result != null;
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurs while starting detached process", ex);
                return false;
            }
            finally
            {
                _logger.Debug("End StartDetachedProcess()");
            }
        }

        /// <summary>
        /// Starts a process which is not detached from the parent process.
        /// </summary>
        /// <param name="process">The parent process.</param>
        /// <param name="startInfo">The start informations.</param>
        /// <param name="expectedExitCode">The exit code expected. Defaults to 0.</param>
        public static bool StartProcess(this Process process, ProcessStartInfo startInfo, int expectedExitCode = 0)
        {
            try
            {
                _logger.Debug("Begin StartProcess()");
                if (process == null)
                {
                    throw new ArgumentNullException(nameof(process));
                }
                if (startInfo == null)
                {
                    throw new ArgumentNullException(nameof(startInfo));
                }

                var accessToken = IdentityUtils.GetAccessToken(process);
                var identity = IdentityUtils.GetUser(process);
                _logger.Info($"Start \"{startInfo.FileName}\" {(string.IsNullOrWhiteSpace(startInfo.Arguments) ? "without arguments" : "with arguments \"" + startInfo.Arguments + "\"")} as user : {identity}");
                IntPtr processHandle;
                using (var p = IdentityUtils.StartProcess(accessToken, startInfo, out processHandle))
                {
                    try
                    {
                        p.WaitForExit();
                    }
                    catch (OperationCanceledException)
                    {
                        p.Kill();
                    }

                    var res = GetExitCodeProcess(processHandle, out var exitCode);
                    if (!res)
                    {
                        var error = Marshal.GetHRForLastWin32Error();
                        var innerException = Marshal.GetExceptionForHR(error);
                        throw new ApplicationException(Localization.Format("Exception_Win32Error", "GetExitCodeProcess", error), innerException);
                    }
                    _logger.Info($"\"{startInfo.FileName}\" executed as user {identity} exited with code : {exitCode}");
                    return expectedExitCode == exitCode;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurs while starting process", ex);
                return false;
            }
            finally
            {
                _logger.Debug("End StartProcess()");
            }
        }


        /// <summary>
        /// Execute an action on the specified collection.
        /// </summary>
        /// <typeparam name="T">The type of the elements in the collection.</typeparam>
        /// <param name="collection">The collection on which to execute the action.</param>
        /// <param name="action">The action to execute.</param>
        /// <returns>The specified collection.</returns>
        public static ICollection<T> Do<T>(this ICollection<T> collection, Action<T> action)
        {
            foreach (var element in collection.AsParallel())
            {
                action(element);
            }

            return collection;
        }

        /// <summary>
        /// Formats the specified format string.
        /// </summary>
        /// <param name="format">The textual format string.</param>
        /// <param name="args">The arguments to format the string with.</param>
        /// <returns>The formatted string value.</returns>
        public static string Format(this string format, params string[] args)
        {
            return Format(format, args.Cast<object>());
        }

        /// <summary>
        /// Formats the specified format string.
        /// </summary>
        /// <param name="format">The textual format string.</param>
        /// <param name="args">The arguments to format the string with.</param>
        /// <returns>The formatted string value.</returns>
        public static string Format(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// Formats the specified format.
        /// </summary>
        /// <param name="format">The textual format string.</param>
        /// <param name="args">The arguments to format the string with.</param>
        /// <returns>The formatted string value.</returns>
        public static string Format(this string format, IEnumerable<object> args)
        {
            return format.Format(args.ToArray());
        }

        /// <summary>
        /// Gets a free TCP port from the system.
        /// </summary>
        /// <returns>The number representing a TCP port.</returns>
        public static int FreeTcpPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();

            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Determines whether the specified port is available.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns>
        ///   <c>true</c> if the specified port is available; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsUdpPortAvailable(int port)
        {
            var inUse = !Array.Exists(IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners(), ep => ep.Port == port);
            _logger.Debug($"Port {port} is active: {(inUse ? "yes" : "no")}");
            return inUse;
        }

        /// <summary>
        /// Ports the is connected.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="name">The name of the service to check.</param>
        /// <param name="cptError">The cpt error.</param>
        /// <returns></returns>
        public static bool PortIsConnected(int port, string name, int cptError = 0)
        {
            Logger.GetLogger().Debug("{0} attempt n° {1}", name, cptError);

            var connected = false;
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] connections = properties.GetActiveTcpConnections();

            var remotePorts = new List<int>();

            foreach (var tcpConnectionInformation in connections)
            {
                if (tcpConnectionInformation.State == TcpState.Established)
                {
                    remotePorts.Add(tcpConnectionInformation.RemoteEndPoint.Port);
                }
            }

            if (remotePorts.Contains(port))
            {
                Logger.GetLogger().Info("{0} remote port {1} is connected", name, port);
                connected = true;
            }
            else if (cptError < 20)
            {
                Logger.GetLogger().Warn("{0} remote port {1} cannot be found as ESTABLISHED, try again in 500 ms", name, port);
                Thread.Sleep(500);
                cptError++;
                connected = PortIsConnected(port, name, cptError);
            }

            return connected;
        }

        /// <summary>
        /// Gets the command line of the process id associated with the executable name.
        /// </summary>
        /// <param name="processName">The process name.</param>
        /// <param name="processId">The process ID.</param>
        /// <returns></returns>
        public static string GetCommandLineFromProcessId(string processName, int processId)
        {
            var cmdLine = string.Empty;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + processId))
                {
                    using (var objects = searcher.Get())
                    {
                        var mo = objects.Cast<ManagementBaseObject>().SingleOrDefault();
                        cmdLine = mo?["CommandLine"]?.ToString();
                    }
                }
            }
            catch (Exception)
            {
                Logger.GetLogger().Warn("an error occured while trying to get the command line of the process ID {0} and Name {1}", processId, processName);
            }

            return cmdLine;
        }

        public static string EscapeUrl(this Uri absoluteUri, string relativeUrl)
        {
            if (!absoluteUri.IsAbsoluteUri)
            {
                throw new InvalidOperationException("Unable to escape uri from not absolute uri");
            }

            if (string.IsNullOrWhiteSpace(relativeUrl) ||
                !Uri.TryCreate($"{absoluteUri.Scheme}://{absoluteUri.Authority}", UriKind.Absolute, out var baseUri) ||
                !Uri.TryCreate(baseUri, relativeUrl, out var uri))
            {
                return null;
            }

            var builder = new StringBuilder();
            builder.Append(uri.AbsolutePath);
            if (!string.IsNullOrWhiteSpace(uri.Fragment))
            {
                builder.Append(HttpUtility.UrlEncode(uri.Fragment));
            }
            if (!string.IsNullOrWhiteSpace(uri.Query))
            {
                builder.Append(HttpUtility.UrlEncode(uri.Query));
            }

            return builder.ToString();
        }

        public static string UnescapeUrl(this Uri absoluteUri, string relativeUrl)
        {
            if (!absoluteUri.IsAbsoluteUri)
            {
                throw new InvalidOperationException("Unable to unescape uri from not absolute uri");
            }

            if (string.IsNullOrWhiteSpace(relativeUrl) ||
                !Uri.TryCreate($"{absoluteUri.Scheme}://{absoluteUri.Authority}", UriKind.Absolute, out var baseUri) ||
                !Uri.TryCreate(baseUri, HttpUtility.UrlDecode(relativeUrl), out var uri))
            {
                return null;
            }

            var builder = new StringBuilder();
            builder.Append(uri.AbsolutePath);
            if (!string.IsNullOrWhiteSpace(uri.Fragment))
            {
                builder.Append(uri.Fragment);
            }
            if (!string.IsNullOrWhiteSpace(uri.Query))
            {
                builder.Append(uri.Query);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Gets an expression related to the specified member.
        /// </summary>
        /// <param name="memberExpression">The member expression.</param>
        /// <returns>The expression.</returns>
        /// <exception cref="ArgumentNullException"> - memberExpression</exception>
        public static Expression<Func<object>> GetExpression(this MemberExpression memberExpression)
        {
            if (memberExpression == null)
            {
                throw new ArgumentNullException("memberExpression");
            }

            return ConvertExpression<object>(memberExpression);
        }

        /// <summary>
        /// Gets a strongly typed expression to the specified member.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="memberExpression">The member expression.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">memberExpression</exception>
        /// <exception cref="System.InvalidCastException"></exception>
        public static Expression<Func<T>> GetExpression<T>(this MemberExpression memberExpression)
        {
            if (memberExpression == null)
            {
                throw new ArgumentNullException("memberExpression");
            }
            if (memberExpression.Type != typeof(T))
            {
                throw new InvalidCastException(string.Format("Unable to create expression from {0} to {1}", memberExpression.Type, typeof(T)));
            }

            return Expression.Lambda<Func<T>>(memberExpression);
        }

        /// <summary>
        /// Converts the expression to respond to the convert expression expected.
        /// </summary>
        /// <typeparam name="T">The type of the of the expression.</typeparam>
        /// <typeparam name="U">The type of the converted expression.</typeparam>
        /// <param name="expression">The expression to convert.</param>
        /// <returns>The converted expression.</returns>
        public static Expression<Func<U>> ConvertExpression<T, U>(Expression<Func<T>> expression)
        {
            return Expression.Lambda<Func<U>>(Expression.Convert(expression.Body, typeof(U)));
        }

        /// <summary>
        /// Converts the expression to respond to the convert expression expected.
        /// </summary>
        /// <typeparam name="T">The type of the converted expression.</typeparam>
        /// <param name="memberExpression">The expression to convert.</param>
        /// <returns>The converted expression.</returns>
        /// <exception cref="ArgumentNullException">
        /// memberExpression
        /// </exception>
        public static Expression<Func<T>> ConvertExpression<T>(MemberExpression memberExpression)
        {
            if (memberExpression == null)
            {
                throw new ArgumentNullException("memberExpression");
            }

            if (memberExpression.Type == typeof(T))
            {
                return Expression.Lambda<Func<T>>(memberExpression);
            }
            else
            {
                return Expression.Lambda<Func<T>>(Expression.Convert(memberExpression, typeof(T)));
            }
        }

        /// <summary>
        /// Gets the member name from lambda expression.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression">The expression.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">expression body is not a member name</exception>
        public static string GetBodyMemberName<T>(this Expression<Func<T>> expression)
        {
            var result = GetPath(expression.Body as MemberExpression);
            if (result == null || string.IsNullOrWhiteSpace(result))
            {
                throw new ArgumentException("expression body is not a member name", "expression");
            }


            return result;
        }

        private static string GetPath(this MemberExpression expression)
        {
            var result = string.Empty;
            var parent = expression.Expression as MemberExpression;
            if (parent != null)
            {
                result = GetPath(parent) + ".";
            }
            result += expression.Member.Name;
            return result;
        }

        /// <summary>
        /// Gets the member.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns></returns>
        public static MemberInfo GetMember(this Expression expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            switch (expression.NodeType)
            {
                case ExpressionType.Convert:
                    var unary = expression as UnaryExpression;
                    if (unary == null) return null;
                    return GetMember(unary.Operand);

                case ExpressionType.MemberAccess:
                    return (expression as MemberExpression)?.Member;

                default:
                    return null;
            }
        }

        public static string GetPropertyName<T>(Expression<Func<T, object>> property)
        {
            var expression = property.Body;

            //Unwrap the conversion to reach the member expression
            if (expression.NodeType == ExpressionType.Convert)
            {
                var unaryExpression = expression as UnaryExpression;
                if (unaryExpression != null)
                {
                    expression = unaryExpression.Operand;
                }
            }

            //Get the string value of the property
            if (expression is MemberExpression memberExpression)
            {
                var memberInfo = memberExpression.Member;
                if (memberInfo.GetCustomAttribute(typeof(JsonPropertyAttribute)) is JsonPropertyAttribute jsonPropertyAttribute)
                {
                    return jsonPropertyAttribute.PropertyName;
                }
                return memberInfo.Name;
            }
            else
            {
                throw new InvalidOperationException("The property is not a member expression.");
            }
        }

        public static IList<Type> Add<T>(this IList<Type> list)
        {
            list.Add(typeof(T));
            return list;
        }

        public static string GenerateJwtToken(string jwtSecret, string agentId)
        {
            // generate token that is valid for 1 day
            var tokenHandler = new JwtSecurityTokenHandler();
            var key = Encoding.ASCII.GetBytes(jwtSecret);
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[] { new Claim("id", agentId) }),
                Expires = DateTime.UtcNow.AddDays(1),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), "http://www.w3.org/2001/04/xmldsig-more#hmac-sha256")
            };
            var token = tokenHandler.CreateToken(tokenDescriptor);
            return tokenHandler.WriteToken(token);
        }

        public static string ValidateToken(string jwtSecret, string token)
        {
            if (token == null)
                return null;

            var tokenHandler = new JwtSecurityTokenHandler();
            var key = Encoding.ASCII.GetBytes(jwtSecret);

            try
            {
                tokenHandler.ValidateToken(token, new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(key),
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    // set clockskew to zero so tokens expire exactly at token expiration time (instead of 5 minutes later)
                    ClockSkew = TimeSpan.Zero
                }, out var validatedToken);

                var jwtToken = (JwtSecurityToken)validatedToken;
                var agentId = jwtToken.Claims.First(x => x.Type == "id").Value;

                // return agent id from JWT token if validation successful
                return agentId;
            }
            catch
            {
                // return null if validation fails
                return null;
            }
        }

        /// <summary>
        /// Formats the error message using localization.
        /// </summary>
        /// <param name="modelError">The error.</param>
        /// <returns></returns>
        public static string FormatMessage(this IModel modelError)
        {
            if (modelError == null)
            {
                return string.Empty;
            }

            if (modelError.MessageNumber <= 0)
            {
                return string.Empty;
            }

            if (modelError.MessageNumber == 1 && modelError.MessageParams.Length == 1)
            {
                return modelError.MessageParams[0];
            }

            string code = null;
            try
            {
                code = string.Format("Model_0x{0:X8}", modelError.MessageNumber);
                var bind = modelError.MessageParams;
                return Localization.Format(code, bind);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Unable to format message with key Model_0x{0:X8}", modelError.MessageNumber), ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Kills a process safely.
        /// </summary>
        /// <param name="pid">The PID.</param>
        public static void KillProcess(int pid)
        {
            try
            {
                var process = Process.GetProcessById(pid);
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (Exception)
            {
                // Don't treat it at all
            }
        }

        /// <summary>
        /// Kills all processes matching their name.
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        /// <exception cref="ArgumentNullException">processName</exception>
        public static void KillProcesses(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
            {
                throw new ArgumentNullException("processName");
            }

            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                catch (Exception)
                {
                    // Don't treat it at all
                }
            }
        }

        /// <summary>
        /// Gets a wait method using a timeout.
        /// </summary>
        /// <param name="process">The process.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        public static bool WaitForExit(this Process process, TimeSpan timeout)
        {
            var milliseconds = Convert.ToInt32(timeout.TotalMilliseconds);
            return process.WaitForExit(milliseconds);
        }

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Enum, string> storedNames = new System.Collections.Concurrent.ConcurrentDictionary<Enum, string>();

        /// <summary>
        /// The name of the member a value is stored under, the first declared with it: an enum's
        /// later names for the same value are aliases, of which Enum.ToString gives any one. A
        /// value no member has (combined flags) reads as ToString gives it.
        /// </summary>
        public static string StoredName(this Enum value)
        {
            return storedNames.GetOrAdd(value, v => v.GetType().GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(x => x.GetValue(null).Equals(v))?.Name ?? v.ToString());
        }

        /// <summary>
        /// Transforms flags into arrays.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="flags">The flags.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">Parameter is not a flags enum</exception>
        public static T[] TransformFlagsToArray<T>(this T flags) where T : Enum
        {
            var enumType = typeof(T);

            if (typeof(T).GetCustomAttribute<FlagsAttribute>() == null)
            {
                throw new ArgumentException("Parameter is not a flags enum");
            }

            var hasDefault = Enum.IsDefined(enumType, 0);
            IList<T> result = new List<T>();
            foreach (var val in Enum.GetValues(typeof(T)))
            {
                if (hasDefault)
                {
                    // we can't use comparison here as overrides are not permitted...
                    if (Enum.ToObject(enumType, 0).Equals(val))
                    {
                        continue;
                    }
                }
                if (flags.HasFlag((Enum)val))
                {
                    result.Add((T)val);
                }
            }

            return result.ToArray();
        }

        public static Match MatchRegex(this string input, string pattern, RegexOptions options = RegexOptions.None)
        {
            return Regex.Match(input, pattern, options, TimeSpan.FromMilliseconds(100));
        }

        public static bool IsMatchingRegex(this string input, string pattern, RegexOptions options = RegexOptions.None)
        {
            return Regex.IsMatch(input, pattern, options, TimeSpan.FromMilliseconds(100));
        }

        public static bool IsNumeric(this object o)
        {
            switch (Type.GetTypeCode(o.GetType()))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Executes a command specific to configuration or inventory replies
        /// </summary>
        /// <typeparam name="T">The command instance that will be returned</typeparam>
        /// <typeparam name="TU">The model command instance type that will be returned in the command instance</typeparam>
        /// <param name="adapter">The instance of an adapter</param>
        /// <param name="type">The type of the command</param>
        /// <param name="command">The comamnd instance (can be null)</param>
        /// <returns>The command instance</returns>
        private static T ProcessCommand<T, TU>(IAdapter adapter, string type, T command) where T : Command<TU>, new() where TU : class, IModelCommand
        {
            var logger = Logger.GetLogger(adapter.GetType());
            var stopWatch = Stopwatch.StartNew();
            try
            {
                if (command == null)
                    command = new T();

                command.Model = adapter.Do(command) as TU;

                return command;
            }
            catch (Exception exception)
            {
                logger.Warn("Error on Export : " + typeof(T).Name, exception);
            }
            finally
            {
                stopWatch.Stop();
                logger.Info($"Getting {type} for {typeof(T).Name} took {stopWatch.ElapsedMilliseconds:##.### 'ms'}");
            }
            return null;
        }

        /// <summary>
        /// Executes a dedicated command to get the configuration of an adapter
        /// </summary>
        /// <typeparam name="T">The configuration command instance to return</typeparam>
        /// <typeparam name="TU">The type of the model configuration returned</typeparam>
        /// <param name="adapter">The instance of configuration adapter</param>
        /// <param name="command">The configuration command</param>
        /// <returns>The configuration instance</returns>
        public static T ProcessCommand<T, TU>(this IAdapterConfiguration adapter, T command = null) where T : Command<TU>, new() where TU : class, IModelCommand
        {
            return ProcessCommand<T, TU>(adapter, "configuration", command);
        }

        /// <summary>
        /// Executes a dedicated command to get the inventory of an adapter
        /// </summary>
        /// <typeparam name="T">The inventory command instance to return</typeparam>
        /// <typeparam name="TU">The type of the model inventory returned</typeparam>
        /// <param name="adapter">The instance of inventory adapter</param>
        /// <param name="command">The inventory command</param>
        /// <returns>The inventory instance</returns>
        public static T ProcessCommand<T, TU>(this IAdapterInventory adapter, T command = null) where T : Command<TU>, new() where TU : class, IModelCommand
        {
            return ProcessCommand<T, TU>(adapter, "inventory", command);
        }

        public static void EnsureSecurityProtocol(SecurityProtocolType securityProtocols = SecurityProtocolType.Tls12)
        {
            foreach (var protocol in SecurityProtocolsExtensions.SupportedProtocols)
            {
                if (securityProtocols.HasFlag(protocol) && !ServicePointManager.SecurityProtocol.HasFlag(protocol))
                {
                    ServicePointManager.SecurityProtocol |= protocol;
                    var name = SecurityProtocolsExtensions.GetDescription(protocol);
                    _logger.Info($"{name} has been enabled for the current application");
                }
            }
        }

        public static void CheckFileName(this ProcessStartInfo startInfo)
        {
            if (startInfo == null)
            {
                throw new ArgumentNullException(nameof(startInfo));
            }

            var target = startInfo.FileName;
            if (string.IsNullOrWhiteSpace(target))
            {
                throw new ArgumentException("The file name is invalid", nameof(startInfo));
            }

            if (target.StartsWith("\"") && target.EndsWith("\""))
            {
                target = target.Substring(1, target.Length - 2);
            }
            else if (target.Contains(" "))
            {
                throw new CustomException("The filepath contains spaces but not surrounded by quotes: " + target);
            }
            if (target.Length == 0)
            {
                throw new CustomException("The file path is empty: " + target);
            }

            var invalidFileNameChars = Path.GetInvalidFileNameChars();
            var fileName = Path.GetFileName(target);
            if (fileName.Any(x => invalidFileNameChars.Contains(x)))
            {
                throw new CustomException("The file name contains invalid characters: " + fileName);
            }

            var invalidPathChars = Path.GetInvalidPathChars();
            var directoryName = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(directoryName) && directoryName.Any(x => invalidPathChars.Contains(x)))
            {
                throw new CustomException("The file path contains invalid characters: " + directoryName);
            }

            if (!File.Exists(target))
            {
                throw new FileNotFoundException("Unable to find the file", target);
            }
        }

        public static FileInfo GetFile(this ProcessStartInfo startInfo)
        {
            if (startInfo == null)
            {
                throw new ArgumentNullException(nameof(startInfo));
            }

            var file = startInfo.FileName;
            if (string.IsNullOrWhiteSpace(file))
            {
                throw new ArgumentException("The file name is invalid", nameof(startInfo));
            }

            if (file.StartsWith("\"") && file.EndsWith("\""))
            {
                file = file.Substring(1, file.Length - 2);
            }
            
            return new FileInfo(file);
        }
        
        [DllImport("kernel32.dll", SetLastError = true)] 
        private static extern bool GetExitCodeProcess(IntPtr hProcess, out int exitCode);

        /// <summary>
        /// Converts the secure string to string.
        /// </summary>
        /// <param name="secureString">The secure string to convert.</param>
        /// <returns></returns>
        public static string ToPlainText(this SecureString secureString)
        {
            if (secureString == null || secureString.Length == 0)
            {
                return string.Empty;
            }

            var ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToBSTR(secureString);
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(ptr);
                }
            }
        }

        public static bool IsInRunningState(this Thread thread)
        {
            return (thread.ThreadState & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped | System.Threading.ThreadState.Aborted)) == 0;
        }

        public static string SafeGetProcessName(this Process process)
        {
            if (process == null)
                return null;

            try
            {
                return process.ProcessName;
            }
            catch (InvalidOperationException)
            {
                // process already exited / disposed
                var fileName = process.StartInfo.FileName;

                return !string.IsNullOrWhiteSpace(fileName)
                    ? Path.GetFileName(fileName)
                    : null;
            }
        }

        public static void KillProcessTreeWithRetry(this Process process, int maxAttempts = 3, int timeoutSeconds = 5, ILogger logger = null)
        {
            if (process == null)
                return;

            try
            {
                if (process.HasExited)
                    return;
            }
            catch (InvalidOperationException)
            {
                return;
            }

            if (logger == null)
                logger = Logger.GetCallingLogger();

            var processName = process.SafeGetProcessName();
            logger.Warn($"Killing process tree for \"{processName}\" (PID: {process.Id})");

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    if (process.HasExited)
                    {
                        logger.Debug($"Process \"{processName}\" already exited before attempt {attempt}");
                        break;
                    }
                }
                catch (InvalidOperationException)
                {
                    logger.Debug($"Process \"{processName}\" already disposed");
                    break;
                }

                try
                {
                    KillProcessTreeManaged(logger, process.Id);

                    if (process.WaitForExit(timeoutSeconds * 1000))
                    {
                        logger.Info($"Process tree for \"{processName}\" killed successfully on attempt {attempt}");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn($"Attempt {attempt}/{maxAttempts} failed", ex);

                    if (attempt == maxAttempts)
                    {
                        TryTaskKillWithFullPath(logger, process.Id);
                    }
                }

                // Small delay between attempts
                if (attempt < maxAttempts)
                {
                    Thread.Sleep(500);
                }
            }
        }
        
        private static void KillProcessTreeManaged(ILogger logger, int pid)
        {
            var childPids = GetChildProcesses(logger, pid);

            // Kill children first
            foreach (var childPid in childPids)
            {
                try
                {
                    using (var child = Process.GetProcessById(childPid))
                    {
                        child.Kill();
                        child.WaitForExit(1000);
                    }
                }
                catch (ArgumentException)
                {
                    // already exited
                }
                catch (Exception ex)
                {
                    logger.Debug($"Failed to kill child {childPid}", ex);
                }
            }

            // Kill parent
            try
            {
                using (var proc = Process.GetProcessById(pid))
                {
                    proc.Kill();
                }
            }
            catch (ArgumentException)
            {
                // already exited
            }
        }
        
        private static IList<int> GetChildProcesses(ILogger logger, int parentPid)
        {
            var childPids = new List<int>();

            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    $"SELECT ProcessId FROM Win32_Process WHERE ParentProcessId={parentPid}"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var childPid = Convert.ToInt32(obj["ProcessId"]);
                        childPids.Add(childPid);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug($"Cannot enumerate children for {parentPid}", ex);
            }

            return childPids;
        }
        
        /// <summary>
        /// Final fallback using taskkill.exe with explicit full path.
        /// Only called as last resort when managed termination fails.
        /// </summary>
        private static void TryTaskKillWithFullPath(ILogger logger, int pid)
        {
            try
            {
                // Validate PID before calling taskkill
                if (pid <= 0)
                {
                    logger.Error($"Invalid PID: {pid}");
                    return;
                }

                // Use absolute path to taskkill (CWE-426 mitigation)
                var systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                var taskkillPath = Path.Combine(systemDir, "taskkill.exe");

                // Ensure taskkill exists at expected location
                if (!File.Exists(taskkillPath))
                {
                    logger.Error($"taskkill.exe not found at {taskkillPath}");
                    return;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = taskkillPath,
                    Arguments = $"/PID {pid} /T /F",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                using (var taskkill = Process.Start(startInfo))
                {
                    if (taskkill == null)
                    {
                        logger.Error("Failed to start taskkill process");
                        return;
                    }

                    if (!taskkill.WaitForExit(5000)) // 5 second timeout for taskkill itself
                    {
                        logger.Warn($"taskkill timeout for PID {pid}");
                        try
                        {
                            taskkill.Kill();
                        }
                        catch (Exception ex)
                        {
                            logger.Debug("Failed to kill taskkill process", ex);
                        }
                        return;
                    }

                    var error = taskkill.StandardError.ReadToEnd();
                    if (taskkill.ExitCode == 0)
                    {
                        logger.Info($"taskkill succeeded for PID {pid}");
                    }
                    else
                    {
                        logger.Warn($"taskkill returned code {taskkill.ExitCode} for PID {pid}");
                        if (!string.IsNullOrWhiteSpace(error))
                        {
                            logger.Warn($"taskkill error: {error.Trim()}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"taskkill failed for PID {pid}", ex);
            }
        }
        
        public static int RandomIntUnbiased(int minValue, int maxValue)
        {
            var range = (uint)(maxValue - minValue);
    
            // Calculate how many random values we need to discard
            // to ensure unbiased distribution
            var maxUsableValue = uint.MaxValue - (uint.MaxValue % range);

            using (var rng = RandomNumberGenerator.Create())
            {
                var buffer = new byte[sizeof(uint)];
                uint randomValue;
        
                do
                {
                    rng.GetBytes(buffer);
                    randomValue = BitConverter.ToUInt32(buffer, 0);
                } while (randomValue > maxUsableValue); // Discard if outside unbiased range
        
                return (int)(randomValue % range) + minValue;
            }
        }

        /// <summary>
        /// Checksum with MD5, the algorithm of the stored rule hashes.
        /// </summary>
        public static string Checksum<T>(this T target)
        {
            return Checksum(target, HashAlgorithmType.Md5);
        }

        /// <summary>
        /// MD5 of the file's content, as lower-case hexadecimal.
        /// </summary>
        public static string GetMD5Hash(string filePath)
        {
            return GetThumbprint(new FileInfo(filePath), HashAlgorithmType.Md5);
        }

        /// <summary>
        /// MD5 of the bytes, as lower-case hexadecimal.
        /// </summary>
        public static string GetMD5Hash(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return stream.GetThumbprint(HashAlgorithmType.Md5);
            }
        }

        /// <summary>
        /// The object's binary serialization (the type must be serializable).
        /// </summary>
        public static byte[] ObjectToByteArray(object value)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }
    }
}
