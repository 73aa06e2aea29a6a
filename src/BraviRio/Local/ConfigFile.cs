/*
 * Plain settings classes that Config serialises to and from Config.json: one Server section and an
 * array of Instance entries, one per workstation.
 */
using System;

namespace BraviRio.Local
{
    public class ConfigFile
    {
        public string Language { get; set; } = "zh";
        public Server Server { get; set; }
        public Instance[] Instances { get; set; }
    }
    /// <summary>
    /// MonitorForm reads the Is…Visible flags of an Instance to choose which optional rows it shows
    /// and how it lays them out.
    /// </summary>
    public class Instance
    {
        public bool Enabled { get; set; }
        public string Name { get; set; }
        public string WksId { get; set; }
        /// <summary>
        /// Config.Save overwrites this with Server.DataBase every time it saves.
        /// </summary>
        public string Database { get; set; }
        public string ImageDir { get; set; }
        public string ArchiveDir { get; set; }
        public bool IsPackingControl { get; set; } = true;
        public bool IsHJWksIdVisible { get; set; }
        public bool IsVirtualIdVisible { get; set; }
        public bool IsPowerLevelVisible { get; set; }
        public bool IsCurrentLevelVisible { get; set; }
        public bool IsPowerAnnounce { get; set; }
        /// <summary>
        /// Cron.StartInstances refills these upper-case fields from the workstation config each
        /// time the instance starts.
        /// </summary>
        public string BACKUP_DIR { get; set; }
        public string FTP_SERVER { get; set; }
        public string LAST_RUN_TIME { get; set; }
        public string PIC_TYPE { get; set; }
        public string WKS_TYPE { get; set; }
    }
    public class Server
    {
        public string Type { get; set; }
        public string DataBase { get; set; }
        public bool IsAutoLogin { get; set; }
    }
}
