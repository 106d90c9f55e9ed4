/*
 * Holds backup configuration as immutable records, disabled by default with no Drive or Usb target
 * set.
 */
namespace RalvaTec.Local.Backup;

public sealed record BackupTarget(string Folder, string Token);

public sealed record BackupSettings(bool Enabled = false, BackupTarget? Drive = null, BackupTarget? Usb = null, int KeepCopies = 30,
    int MinutesBeforeClosing = 30, bool RecoveryKeyExported = false);
