/*
 * Wraps patch-management failures around a numeric message code. The constructors that take a
 * code, an error or a code enum cast it to uint and chain down to the two number constructors.
 * Those look up localized text under a key built from the number, format it with any parameters,
 * and keep the number and parameters. Model turns them back into a ModelError.
 */
using System;
using System.Linq;
using Miletia.Common.Models;
using Miletia.Common.Utils;

namespace Miletia.Common.PatchManagement
{
    public class PatchManagementException : ApplicationException
    {
        public ModelError Model
        {
            get
            {
                // The unchecked cast turns numbers above int.MaxValue negative; for example
                // 0x80000001 becomes -2147483647. Missing parameters give null MessageParams.
                return new ModelError
                {
                    MessageNumber = unchecked((int)_messageNumber),
                    MessageParams = _messageParameters?.Select(x => x.ToString()).ToArray()
                };
            }
        }

        private readonly uint _messageNumber;

        private readonly object[] _messageParameters;

        /// <summary>
        /// With only a message, the number stays 0 and the parameters null, so Model reports number
        /// 0.
        /// </summary>
        public PatchManagementException(string message, Exception innerException = null)
            : base(message, innerException)
        {

        }

        /// <summary>
        /// The x8 format pads to eight lowercase hex digits, so number 26 looks up
        /// "Model_0x0000001a".
        /// </summary>
        public PatchManagementException(uint number, Exception innerException = null)
            : base(Localization.Instance[$"Model_0x{number:x8}"], innerException)
        {
            _messageNumber = number;
        }

        public PatchManagementException(uint number, object[] parameters, Exception innerException = null)
            : base(Localization.Instance[$"Model_0x{number:x8}"].Format(parameters), innerException)
        {
            _messageNumber = number;
            _messageParameters = parameters;
        }

        public PatchManagementException(PatchManagementError error, Exception innerException = null)
            : this((uint)error, innerException)
        {
        }

        public PatchManagementException(PatchManagementError error, object[] parameters, Exception innerException = null)
            : this((uint)error, parameters, innerException)
        {
        }

        public PatchManagementException(PatchManagementExceptionCodes code)
            : this((uint)code)
        {
        }

        /// <summary>
        /// The parameter fills the code's localized message.
        /// </summary>
        public PatchManagementException(PatchManagementExceptionCodes code, string parameter)
            : this((uint)code, new object[] { parameter })
        {
        }
    }
    
}
