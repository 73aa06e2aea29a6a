/*
 * Reads and writes string values under a registry key and manages autorun entries under the
 * current user's Run key. Get returns null for a missing key or value, a non-string value, or any
 * error. Set writes a REG_SZ value, or deletes it when the value is null or empty, and returns the
 * error message instead of throwing. SetRun reads first and writes only when the stored command
 * differs, treating an absent value as an empty string.
 */
using System;
using System.Linq;
using Microsoft.Win32;

public class RegHelper
{
    /// <summary>
    /// 注册表的地址。
    /// </summary>
    public const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static RegistryKey CurrentUser
    {
        get
        {
            return Registry.CurrentUser;
        }
    }

    public static RegistryKey LocalMachine
    {
        get
        {
            return Registry.LocalMachine;
        }
    }

    /// <summary>
    /// 获取指定注册表项的值。
    /// </summary>
    /// <param name="name">名称。</param>
    public static string Get(RegistryKey root, string key, string name)
    {
        try
        {
            // OpenSubKey returns null for a missing key; the following call then throws and the
            // catch turns that into a null result.
            using (var regkey = root.OpenSubKey(key, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (regkey.GetValueNames().Contains(name))
                {
                    // Values of other kinds, such as DWORD, give null through the as-cast.
                    return regkey.GetValue(name, null) as string;
                }
            }
        }
        catch
        {
            ;
        }
        return null;
    }

    /// <summary>
    /// 设置指定注册表项的值。
    /// </summary>
    /// <param name="name">名称。</param>
    /// <param name="value">值。</param>
    /// <returns>若出现错误，则返回详细的错误文字；若执行成功，则返回 Null。</returns>
    public static string Set(RegistryKey root, string key, string name, string value)
    {
        try
        {
            using (var regkey = root.OpenSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                regkey.GetSubKeyNames();
                if (string.IsNullOrEmpty(value))
                {
                    // Deleting with the throw flag makes a missing value an error, reported as the
                    // returned message.
                    regkey.DeleteValue(name, true);
                }
                else
                {
                    // Stored as REG_SZ; quoting a path that contains spaces is left to the caller.
                    regkey.SetValue(name, value, RegistryValueKind.String);
                }
                return null;
            }
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// 获取开机启动的程序路径。
    /// </summary>
    /// <param name="name">应用程序名称。</param>
    public static string GetRun(string name)
    {
        return Get(CurrentUser, Run, name);
    }

    /// <summary>
    /// 设置开机启动。程序路径需使用双引号括住。
    /// </summary>
    /// <param name="name">程序名。</param>
    /// <param name="command">程序路径。若为空白文本则取消该程序的开机启动。</param>
    /// <returns>若出现错误，则返回详细的错误文字；若执行成功，则返回 Null。</returns>
    public static string SetRun(string name, string command)
    {
        // 未设置与空白文本相同，无需删除。
        if ((Get(CurrentUser, Run, name) ?? "") != command)
        {
            return Set(CurrentUser, Run, name, command);
        }
        return null;
    }

    /// <summary>
    /// 取消开机启动。
    /// </summary>
    /// <param name="name">程序名。</param>
    public static void CancelRun(string name)
    {
        // The returned error text is discarded, so a failure here, including a value that is
        // already absent, goes unreported.
        Set(CurrentUser, Run, name, null);
    }
}
