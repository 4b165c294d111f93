/*
 * Declares two enums visible only within this assembly.
 */
namespace ZalriRa;

internal enum Permission { Microphone }

/// <summary>
/// General has value zero, so default(SettingsTab) is General.
/// </summary>
internal enum SettingsTab { General, Account, More, Style, Permissions }
