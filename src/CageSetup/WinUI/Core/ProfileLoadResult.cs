namespace CageSetup.WinUI.Core;

/// <summary>
/// The outcome of loading an install profile.
/// </summary>
/// <param name="Profile">The loaded profile, or null when none was loaded.</param>
/// <param name="Message">What to say about it - the refusal when <paramref name="Profile"/> is null.</param>
public sealed record ProfileLoadResult(InstallProfile? Profile, string? Message);
