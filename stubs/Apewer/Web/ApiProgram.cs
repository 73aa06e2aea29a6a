// Stands in for the Apewer library: Apewer.Web.ApiProgram and ApiAttribute, written from BraviRio's use.
using System;

namespace Apewer.Web
{

    /// <summary>程序的基类。</summary>
    public abstract class ApiProgram
    {
    }

    /// <summary>标记 API 控制器；Name 为路径的第一段。</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ApiAttribute : Attribute
    {

        public string Name { get; }

        public ApiAttribute(string name, string caption, string description)
        {
            Name = name;
        }

    }

}
