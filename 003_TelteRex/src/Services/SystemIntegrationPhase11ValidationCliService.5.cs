using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;


public sealed class Phase11ValidationResult
{
    public bool Passed { get; set; }
    public DateTime CapturedUtc { get; set; }
    public List<Phase11ValidationCheck> Checks { get; set; } = [];
    public string EvidenceDirectory { get; set; } = string.Empty;
    public string ScreenshotPath { get; set; } = string.Empty;
}

public sealed record Phase11ValidationCheck(string Name, bool Passed, string Evidence);
