using TelteRex.Licensing;
using TelteRex.Services;

namespace TelteRex.Models;
