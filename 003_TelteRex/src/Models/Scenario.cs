using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Kiltech.Runtime;
using TelteRex.Services;
using Runtime = Kiltech.Runtime;

namespace TelteRex.Models;
