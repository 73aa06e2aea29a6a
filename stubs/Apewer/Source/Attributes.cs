// Stands in for the Apewer library: the table and column attributes of Apewer.Source.
using System;

namespace Apewer.Source
{

    /// <summary>标记记录类；SqlClient.Insert 由调用者指定表名。</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class TableAttribute : Attribute
    {
    }

    /// <summary>标记写入数据库的属性；类型和长度由表定义。</summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false)]
    public sealed class ColumnAttribute : Attribute
    {

        public ColumnAttribute(ColumnType type, int length)
        {
        }

    }

    public enum ColumnType
    {
        VARWCHAR
    }

}
