/*
 * Error result whose message is either set directly or built on read from a localized template.
 * The template is found by a key derived from the message number, and MessageParams are filled
 * into its numbered placeholders.
 */
using System;
using System.Text.RegularExpressions;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.Common.Models
{
    [Serializable]
    public class ModelError : IModelError
    {
        #region Implements IModelError

        private string _message;

        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }

        public string Message
        {
            get
            {
                // A non-blank message that was set directly always wins over the localized lookup.
                if (!String.IsNullOrWhiteSpace(_message))
                    return _message;

                // Example: MessageNumber 0x102001 gives the key "Model_0x00102001", in lowercase
                // hex padded to eight digits.
                var sKey = String.Format("Model_0x{0:x8}", MessageNumber);

                if (!Localization.Instance.Contains(sKey))
                {
                    this.LogWarn("Error message for " + sKey + " is not defined.");
                    // An unknown key returns the key wrapped in colons instead of throwing.
                    return ":" + sKey + ":";
                }

                var message = Localization.Instance[sKey];

                // The 100 ms limit bounds the placeholder scan; if it is exceeded, a
                // RegexMatchTimeoutException is raised.
                var matches = Regex.Matches(message, @"\{[\d]+\}", RegexOptions.None, TimeSpan.FromMilliseconds(100));

                if (MessageParams == null)
                {
                    // Reading Message replaces a null MessageParams with an empty array as a side
                    // effect.
                    MessageParams = new string[] { };
                }

                if (matches.Count == 0 && MessageParams.Length == 0)
                {
                    return message;
                }

                // Every occurrence counts, so "{0} {0}" needs two parameters, and any count
                // mismatch returns null.
                if ((matches.Count > 0) && (MessageParams.Length != matches.Count))
                    return null;

                return Utils.Utils.Format(message, MessageParams);
            }
            set { _message = value; }
        }

        #endregion

        /// <summary>
        /// Message numbers of the transfer errors, as the downloaders and dispatchers send them.
        /// </summary>
        public enum ErrorEnum
        {
            AdapterProtocolError = 1052673,
            AdapterModelError = 1052674,
            CommandModelError = 0x102001,
            CommandCommandError = 0x102002
        }
    }
}
