/*
 * Copies config.json into the backups folder for ConfigManager: a timestamped copy before each
 * save (the newest MAX_BACKUPS are kept) and a "corrupted" copy of a file that would not parse.
 * Neither method throws; failures are logged, since a missing backup must never stop a save or
 * the start of the program.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ixteVia.Services
{
    /// <summary>
    /// Keeps copies of the configuration file
    /// </summary>
    public class ConfigBackupService
    {
        private const int MAX_BACKUPS = 10;

        private readonly string _configFilePath;
        private readonly string _backupDirectory;

        public ConfigBackupService(string configFilePath, string backupDirectory)
        {
            _configFilePath = configFilePath;
            _backupDirectory = backupDirectory;
        }

        /// <summary>
        /// Copies the current file to backups/config_yyyyMMdd_HHmmss_fff.json; nothing to do when it is missing
        /// </summary>
        public Task CreateBackupAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(_configFilePath))
                    {
                        return;
                    }

                    Directory.CreateDirectory(_backupDirectory);
                    var backupPath = Path.Combine(_backupDirectory, $"config_{DateTime.Now:yyyyMMdd_HHmmss_fff}.json");
                    File.Copy(_configFilePath, backupPath, true);

                    // Names sort by time, so the oldest come first.
                    var backups = Directory.GetFiles(_backupDirectory, "config_2*.json").OrderBy(f => f).ToList();
                    foreach (var old in backups.Take(backups.Count - MAX_BACKUPS))
                    {
                        File.Delete(old);
                    }
                    LoggingService.Debug("CONFIG_BACKUP", $"Backup created: {backupPath}");
                }
                catch (Exception ex)
                {
                    LoggingService.Warning("CONFIG_BACKUP", "Failed to create configuration backup", ex);
                }
            });
        }

        /// <summary>
        /// Keeps a copy of a file that could not be parsed, for analysis
        /// </summary>
        public void BackupCorruptedConfig()
        {
            try
            {
                if (!File.Exists(_configFilePath))
                {
                    return;
                }

                Directory.CreateDirectory(_backupDirectory);
                var path = Path.Combine(_backupDirectory, $"config_corrupted_{DateTime.Now:yyyyMMdd_HHmmss_fff}.json");
                File.Copy(_configFilePath, path, true);
                LoggingService.Warning("CONFIG_BACKUP", $"Corrupted configuration copied to {path}");
            }
            catch (Exception ex)
            {
                LoggingService.Warning("CONFIG_BACKUP", "Failed to back up corrupted configuration", ex);
            }
        }
    }
}
