namespace BravaRio.Core.Profiles;

/// <summary>Geheimphrase oder Schlüsseldatei falsch – vom normalen
/// Kaputt-Fall unterscheidbar, damit die Oberfläche freundlich erklären kann,
/// woran es lag.</summary>
public sealed class VaultAuthenticationException(string message) : Exception(message);
