/*
 * These tests run the tray program end to end, as a user would, over its local web server on port
 * 800. Each test creates an App in a using block and calls Start before any App.Api or App.Get
 * request. It then checks the replies, the files written under app.Dir and the accumulated
 * app.Log. Exit must come before files are rewritten or the program is started again. The Station
 * collection keeps these tests from running in parallel with other tests in that collection.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraviRio.Tests
{
    // 以用户的方式启动 BraviRio.exe（xvfb-run 提供 DISPLAY），通过托盘程序的 Web 服务器调用。
    [Collection("Station")]
    public class TrayTests
    {
        /// <summary>
        /// Joins status and message with a colon, so a success with an empty message reads "ok:"
        /// and a failure reads "error:" followed by its text; a missing key contributes an empty
        /// part.
        /// </summary>
        static string Status(JObject reply) => (string)reply["status"] + ":" + (string)reply["message"];

        [Fact]
        public void FirstRunStartsTrayWebServerAndPages()
        {
            using (var app = new App())
            {
                app.Start();
                Assert.True(File.Exists(Path.Combine(app.Dir, "Config.json")));
                // Waits for the opener's marker file, which holds the address the program opened
                // on first run; the next line compares it.
                Mes.Wait(() => System.IO.File.Exists(Path.Combine(app.Dir, "opener", "opened")));
                Assert.Equal("http://localhost:800/login.html", app.File("opener/opened").Trim());
                Assert.Equal(800, (int)App.Api("/api/Info")["data"]["port"]);

                var page = App.Get("/login.html");
                Assert.Equal("text/html; charset=utf-8", page.Content.Headers.ContentType.ToString());
                Assert.Contains("/api/Login", page.Content.ReadAsStringAsync().Result);
                Assert.Contains("/api/SaveConfig", App.Get("/config-edit.html").Content.ReadAsStringAsync().Result);
                // An unknown page must give 404 rather than some fallback page.
                Assert.Equal(404, (int)App.Get("/missing.html").StatusCode);

                // The Chinese tip text is escaped so it travels in the query string.
                Assert.Equal("ok:", Status(App.Api("/api/ShowTip?icon=warning&title=T&text=" + Uri.EscapeDataString("提示"))));
                Assert.Equal(new JArray("L8DB"), App.Api("/api/EnumFetchingType")["data"]["types"]);

                // 对话框在托盘的 UI 线程上打开，程序照常应答。
                Assert.Equal("ok:", Status(App.Api("/api/SelectFile?title=mdb")));
                Assert.Equal("ok:", Status(App.Api("/api/SelectDirectory?description=dir")));
                // Asking for Info again shows the server still answers after both dialog requests.
                Assert.Equal(800, (int)App.Api("/api/Info")["data"]["port"]);
            }
        }

        [Fact]
        public void ConfigEditSavesConfigAndLanguage()
        {
            using (var app = new App())
            {
                app.Start();
                var config = (JObject)App.Api("/api/LoadConfig")["data"];
                Assert.Equal("zh", (string)config["language"]);

                // The message is still in Chinese because the language is zh until the save below.
                Assert.Equal("error:参数无效。", Status(App.Api("/api/SaveConfig", "not a configuration")));

                config["language"] = "en";
                config["server"]["dataBase"] = Mes.Address;
                Assert.Equal("ok:", Status(App.Api("/api/SaveConfig", config.ToString())));
                var saved = JObject.Parse(app.File("Config.json"));
                Assert.Equal(Mes.Address, (string)saved["server"]["dataBase"]);
                // Saving also writes a copy with a version in its name, and its content must match
                // Config.json byte for byte.
                Assert.Equal(app.File("Config.json"), app.File("Config-1.0.0.0.json"));

                // 语言立即切换为英文。
                Assert.Equal("error:Username is required.", Status(App.Api("/api/Login", "{\"username\":\"\",\"password\":\"x\"}")));
                // Exiting first lets the next Start read the broken file rather than a running
                // copy's state.
                app.Exit();

                // 无法解析的配置文件保持原样：提示后退出。
                File.WriteAllText(Path.Combine(app.Dir, "Config.json"), "{\"instances\":[");
                app.Start();
                // The program must quit on its own within 15 seconds, without overwriting the bad
                // file.
                Assert.True(app.Process.WaitForExit(15000), "the program did not exit");
                Assert.Equal("{\"instances\":[", app.File("Config.json"));
                Assert.Contains("配置文件无效。", app.Log);
            }
        }

        [Fact]
        public void SignInAutoLoginAndSignOut()
        {
            Mes.User("tester", "secret", true);
            using (var app = new App())
            {
                app.Start();
                var config = (JObject)App.Api("/api/LoadConfig")["data"];
                config["server"]["dataBase"] = Mes.Address;
                config["instances"] = JArray.Parse("[{\"enabled\":false,\"wksId\":\"T-OFF\"}]");
                App.Api("/api/SaveConfig", config.ToString());

                // The validation order is empty username, then empty password, then unknown user,
                // then wrong password.
                Assert.Equal("error:未指定用户名。", Status(App.Api("/api/Login", "{\"username\":\"\",\"password\":\"x\"}")));
                Assert.Equal("error:未指定密码。", Status(App.Api("/api/Login", "{\"username\":\"tester\",\"password\":\"\"}")));
                Assert.Equal("error:用户名【nobody】不存在。", Status(App.Api("/api/Login", "{\"username\":\"nobody\",\"password\":\"x\"}")));
                Assert.Equal("error:密码错误。", Status(App.Api("/api/Login", "{\"username\":\"tester\",\"password\":\"wrong\"}")));

                // 不勾选自动登录时不保存密码。
                Assert.Equal("ok:", Status(App.Api("/api/Login", "{\"username\":\"tester\",\"password\":\"secret\",\"autologin\":false}")));
                Assert.Contains("登录【tester】成功", app.Log);
                // With autologin off, the username is kept but the stored password is empty.
                Assert.Equal("", (string)JObject.Parse(app.File("Login.json"))["password"]);
                Assert.Equal("tester", (string)App.Api("/api/Online")["data"]["username"]);

                // 注销：清空 Login.json，打开登录页面。
                Assert.Equal("ok:", Status(App.Api("/api/Logout")));
                Assert.Equal("", (string)JObject.Parse(app.File("Login.json"))["username"]);
                // After logout, serverLogged is null, which ToObject turns into a null object.
                Assert.Null(App.Api("/api/Online")["data"]["serverLogged"].ToObject<object>());

                Assert.Equal("ok:", Status(App.Api("/api/Login", "{\"username\":\"tester\",\"password\":\"secret\",\"autologin\":true}")));
                // 密码加密保存，不能由 Base64 还原。
                Assert.DoesNotContain("secret", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)JObject.Parse(app.File("Login.json"))["password"])));
                // Exiting now makes the next Start read the encrypted password just saved.
                app.Exit();

                // 重新启动时自动登录。
                app.Start();
                Mes.Wait(() => app.Log.Contains("已自动登录。"));
                Assert.NotNull(App.Api("/api/Online")["data"]["serverLogged"].ToObject<object>());
                app.Exit();

                // 以前只以 Base64 保存的密码照旧自动登录。
                File.WriteAllText(Path.Combine(app.Dir, "Login.json"), "{\"username\":\"tester\",\"password\":\"c2VjcmV0\"}");
                app.Start();
                // The log keeps lines across restarts, so a count of two means this second start
                // also logged in automatically.
                Mes.Wait(() => app.Log.Split('\n').Count(x => x.Contains("已自动登录。")) == 2);
                app.Exit();

                // 密码已改变：自动登录失败并打开登录页面。
                Mes.User("tester", "changed", true);
                // The stored password no longer matches the one the server now expects.
                app.Start();
                Mes.Wait(() => app.Log.Contains("自动登录失败。"));
                Assert.Null(App.Api("/api/Online")["data"]["serverLogged"].ToObject<object>());
                app.Exit();
            }
        }
    }
}
