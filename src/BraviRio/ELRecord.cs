/*
 * Defines one mapped record of an EL result for a finished product. It is keyed by product serial
 * number and workstation, and carries the visit time, EL grade, process code, image path and the
 * operator who uploaded it. It also holds power grade, current grade, hj_wks_id and virtual_id.
 * Every property is a plain auto-property with no validation, so any value, including null, is
 * stored as given.
 */
using System;
using Apewer.Source;

namespace BraviRio
{
    /// <summary>
    /// The first seven properties carry ColumnAttribute with length 191; the last four carry no
    /// column attribute at all.
    /// </summary>
    [TableAttribute]
    public sealed class ELRecord
    {

        /// <summary>
        /// 成品 S/N（Customer Serial_Nbr）。
        /// </summary>
        [ColumnAttribute(ColumnType.VARWCHAR, 191)]
        public string serial_nbr { get; set; }

        /// <summary>
        /// 工站 ID（Station Id）。
        /// </summary>
        [ColumnAttribute(ColumnType.VARWCHAR, 191)]
        public string wks_id { get; set; }

        /// <summary>
        /// 工站访问时间（wks_visit_date）。
        /// </summary>
        [ColumnAttribute(ColumnType.VARWCHAR, 191)]
        public DateTime wks_visit_date { get; set; }

        /// <summary>
        /// EL 等级（EL Grade）。
        /// </summary>
        [ColumnAttribute(ColumnType.VARWCHAR, 191)]
        public string el_grade { get; set; }

        /// <summary>
        /// 工艺路径（Process Code）。
        /// </summary>
        [ColumnAttribute(ColumnType.VARWCHAR, 191)]
        public string process_code { get; set; }

        /// <summary>
        /// EL 图片链接地址（EL Path）。
        /// </summary>
        [ColumnAttribute(ColumnType.VARWCHAR, 191)]
        public string el_path { get; set; }

        /// <summary>
        /// EL 上传人用户名（operator）。
        /// </summary>
        [ColumnAttribute(ColumnType.VARWCHAR, 191)]
        public string @operator { get; set; }

        /// <summary>
        /// 功率等级（Power Grade）。
        /// </summary>
        public string power_grade { get; set; }

        /// <summary>
        /// 电流等级（Current Grade）。
        /// </summary>
        public string current_grade { get; set; }

        /// <summary>
        /// HJ 工站 ID（hj_wks_id）。
        /// </summary>
        public string hj_wks_id { get; set; }

        /// <summary>
        /// 虚拟工站 ID（Virtual Wks ID）。
        /// </summary>
        public string virtual_id { get; set; }

    }
}
