using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TelteRex.Services;

namespace TelteRex.Models;
