/*
 * Pairs a VNC session's user with its single-view flag.
 */
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.VncSecureEngine
{
    public class VncSessionOwner
    {
        public UserPoco User { get; set; }

        public bool IsSingleView { get; set; }
    }
}
