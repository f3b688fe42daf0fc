namespace TelteRex.Models;
