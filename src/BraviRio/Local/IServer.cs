/*
 * Declares a server contract with two calls, Init with a ConfigFile and then Login.
 */
using System;

namespace BraviRio.Local
{
    /// <summary>
    /// 服务端：初始化后以用户名和密码登录，失败时以异常告知原因。
    /// </summary>
    public interface IServer
    {
        void Init(ConfigFile config);

        void Login(string username, string password);
    }
}
