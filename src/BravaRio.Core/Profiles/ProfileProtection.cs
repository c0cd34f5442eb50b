using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravaRio.Core.Profiles;

/// <summary>
/// How a profile's stored data is protected.
/// </summary>
public enum ProfileProtection
{
    /// <summary>
    /// Explicit values fix the numbering; default(ProfileProtection) is Password.
    /// </summary>
    Password       = 0,
    WindowsAccount = 1,
}
