using System;

namespace BraviRio.Local
{
    public class Model
    {
        /// <summary>
        /// Filled by reflection from config_wks_attribute: a property receives a value only when
        /// its name equals a parm_name exactly. Every property must stay a string.
        /// </summary>
        public class WorkstationConfig
        {

            /// <summary>
            /// 机台号
            /// </summary>
            public string WksId { get; set; }

            /// <summary>
            /// 影像备份目录
            /// </summary>
            public string BACKUP_DIR { get; set; }

            /// <summary>
            /// FTP 服务器 API 端地址
            /// </summary>
            public string FTP_SERVER { get; set; }

            /// <summary>
            /// 上次运行时间
            /// </summary>
            public string LAST_RUN_TIME { get; set; }

            public string PIC_TYPE { get; set; }
            public string WKS_TYPE { get; set; }

        }

        /// <summary>
        /// Filled from config_elgrade_mapping, so the property names must match that table's column
        /// names.
        /// </summary>
        public class ELGradeMappingConfig
        {
            /// <summary>
            /// 机台号
            /// </summary>
            public string wks_id { get; set; }

            /// <summary>
            /// 目录名称
            /// </summary>
            public string dir_name { get; set; }

            /// <summary>
            /// el_grade
            /// </summary>
            public string el_grade { get; set; }

        }

        /// <summary>
        /// IV 记录信息
        /// </summary>
        public class IVRecord
        {
            /// <summary>
            /// 组件序列号
            /// </summary>
            public string serial_nbr { get; set; }

            /// <summary>
            /// 机台号
            /// </summary>
            public string wks_id { get; set; }

            /// <summary>
            /// 档次
            /// </summary>
            public decimal power_grade { get; set; }

            /// <summary>
            /// 记录时间
            /// </summary>
            public DateTime wks_visit_date { get; set; }
            /// <summary>
            /// 最大功率
            /// </summary>
            public decimal pmax { get; set; }
            public decimal voc { get; set; }
            public decimal isc { get; set; }
            public decimal vpm { get; set; }
            public decimal ipm { get; set; }

            /// <summary>
            /// Filled only by the vid lookup from assembly_status.
            /// </summary>
            public string vid { get; set; }
            /// <summary>
            /// Filled only by the M10 visit lookup, through a column alias.
            /// </summary>
            public string hj_wks_id { get; set; }

        }
    }
}
