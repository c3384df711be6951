using System.Security.Permissions;

namespace Gartelix.Common.Interop
{
}
