/*
 * Uploads content to an FTP server through FtpWebRequest, making sure the remote folder chain
 * exists first. Upload normalises the remote path and, by default, passes its folder part to
 * DirectoryExistsWithDetail. That method lists each path segment in turn and sends MKD for any
 * segment it cannot list; if a folder still cannot be made, Upload throws with the server's last
 * error. DirectoryExists runs a similar walk but only returns a bool and logs failures. Folder
 * creation is serialised across all instances through a static dictionary of per-path lock
 * objects, and every request uses binary, passive mode with a fresh connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;

using Apewer;

namespace BraviRio.Local
{
    /// <summary>
    /// Keeps one server address and login. Username and Password are read again on each call, so
    /// changing them affects later requests only.
    /// </summary>
    public class FtpClient
    {
        public string Host { get; }
        /// <summary>
        /// When this is null or empty, requests log in as "anonymous" with an empty password and
        /// Password is ignored.
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// A null Password is sent as an empty string.
        /// </summary>
        public string Password { get; set; }

        public FtpClient(string host, string username, string password)
        {
            Host = host;
            Username = username;
            Password = password;
        }

        /// <summary>
        /// Opens the local file and hands it to the stream overload with directory checking on. The
        /// using block disposes the file stream even when the upload throws.
        /// </summary>
        public void Upload(string remotePath, string localPath)
        {
            using (var stream = StorageUtility.OpenFile(localPath, true))
                Upload(remotePath, stream);
        }

        /// <summary>
        /// Validates and normalises the path, optionally ensures the folder exists, sends STOR,
        /// then checks the reply. The caller's stream is not disposed here. With checkDirectory
        /// false, the target folder must already exist on the server.
        /// </summary>
        public void Upload(string remotePath, Stream stream, bool checkDirectory = true)
        {
            // Empty and whitespace-only paths raise ArgumentNullException too, not only null.
            if (string.IsNullOrWhiteSpace(remotePath))
                throw new ArgumentNullException("remotePath");

            // 标准化远程路径
            string normalized = remotePath.Replace('\\', '/').TrimStart('/');

            // 如果需要，探测并创建远程目录
            if (checkDirectory)
            {
                // For example, "\a\b\f.txt" normalises to "a/b/f.txt". The last slash is at index
                // 3, so remoteDir is "a/b". A name with no slash gives an empty remoteDir, skips
                // the check, and the file goes to the login folder.
                int lastIndexOfSeparator = normalized.LastIndexOf('/');
                var remoteDir = lastIndexOfSeparator >= 0 ? normalized.Substring(0, lastIndexOfSeparator) : string.Empty;
                if (!string.IsNullOrEmpty(remoteDir))
                {
                    // This call creates any missing folders as a side effect, so the check can
                    // change the server even when the upload later fails.
                    var dirCheck = DirectoryExistsWithDetail(remoteDir);
                    if (!dirCheck.Exists)
                    {
                        // LastError holds either a formatted FTP reply or exception text. It is
                        // lowercased so the English keywords below match regardless of case.
                        var errText = (dirCheck.LastError ?? "").ToLower();
                        // These substrings are matched against LastError to decide between a
                        // name-conflict message and a plain not-created message. The Chinese terms
                        // match replies from localised servers; "不存在" and "not exist" are not a
                        // conflict.
                        if ((errText.Contains("file exists") || errText.Contains("exists") || errText.Contains("已存在") || errText.Contains("存在")) && !errText.Contains("不存在") && !errText.Contains("not exist"))
                            throw new Exception(Lang.T("远程路径冲突：路径段可能被同名文件占用，无法创建目录【{0}】。请检查 FTP 并移除冲突的文件或修改上传路径。FTP 最后错误: {1}", remoteDir, dirCheck.LastError));

                        // Any failure that does not look like a name conflict, including timeouts
                        // and login errors, ends up here.
                        throw new Exception(Lang.T("远程目录【{0}】不存在且无法创建。FTP 最后错误: {1}", remoteDir, dirCheck.LastError));
                    }
                }
            }

            var requestUri = Host.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ? Host.TrimEnd('/') : "ftp://" + Host.TrimEnd('/');
            requestUri = requestUri + "/" + normalized;

            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(requestUri);
            request.Method = "STOR";
            // Credentials fall back to anonymous login in the same way as every other request in
            // this class.
            request.Credentials = !string.IsNullOrEmpty(Username) ? new NetworkCredential(Username, Password ?? "") : new NetworkCredential("anonymous","");
            // Binary mode sends bytes unchanged. KeepAlive false closes the control connection
            // after this single request.
            request.UseBinary = true;
            request.UsePassive = true;
            request.KeepAlive = false;

            // GetRequestStream opens the data connection. The content must be fully written and
            // the stream closed by this using block before GetResponse reads the final transfer
            // reply.
            using (var requestStream = request.GetRequestStream())
            {
                try
                {
                    // Rewinding lets a stream the caller has already read be uploaded from the
                    // start. A non-seekable stream is sent from its current position, and seek
                    // errors are ignored.
                    if (stream.CanSeek)
                        stream.Position = 0; // 如果可以搜索，重置流位置
                }
                catch { }
                stream.CopyTo(requestStream);
            }

            // FtpWebRequest normally raises WebException for failure replies; the range check
            // below also rejects any non-2xx status that gets through.
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                // For example, 226 (ClosingData) passes, while 150 (OpeningData) would be reported
                // as a failure.
                var code = (int)response.StatusCode;
                if (code < 200 || code >= 300)
                    throw new Exception(Lang.T("FTP 上传失败: {0}", response.StatusDescription));
            }
        }

        /// <summary>
        /// An empty array uploads a zero-length file. The folder check always runs on this path.
        /// </summary>
        public void Upload(string remotePath, byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));

            using (var ms = new MemoryStream(bytes))
            {
                Upload(remotePath, ms);
            }
        }

        /// <summary>
        /// Despite the name, this creates missing folders on the way down. It returns true when
        /// every segment ends up listable or created, and false otherwise. Any exception that
        /// reaches the outer catch also gives false.
        /// </summary>
        public bool DirectoryExists(string remotePath)
        {
            // Null, empty or whitespace is treated as the root folder.
            if (string.IsNullOrWhiteSpace(remotePath)) return true; // 根目录视作存在

            // 标准化路径并拆分为段
            remotePath = remotePath.Replace('\\', '/');
            try
            {
                var requestUri = Host.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ? Host.TrimEnd('/') : "ftp://" + Host.TrimEnd('/');
                // For example, "/a//b/" gives the segments ["a","b"]. A path made only of slashes
                // gives none and returns true below.
                var segments = remotePath.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length == 0) return true; // 根目录

                // Built once and shared by every list, size and MKD request in this walk.
                NetworkCredential credential = !string.IsNullOrEmpty(Username) ? new NetworkCredential(Username, Password ?? "") : new NetworkCredential("anonymous","");

                // Holds the URI of the deepest folder confirmed so far and grows by one segment
                // per loop pass. Each segment is tried in escaped and then in raw form, and
                // whichever form succeeds is the one appended, so later segments build on it.
                string current = requestUri;
                for (int i = 0; i < segments.Length; i++)
                {
                    var orig = segments[i];
                    var escaped = Uri.EscapeUriString(orig);

                    // Sends NLST for current/p and reports success if any reply arrives without an
                    // exception; every failure maps to false. The lambda captures the variable
                    // current, not its value, so later calls list under its updated value.
                    Func<string, bool> TryList = (p) =>
                    {
                        try
                        {
                            var listReq = (FtpWebRequest)WebRequest.Create(current + "/" + p);
                            listReq.Method = WebRequestMethods.Ftp.ListDirectory;
                            listReq.Credentials = credential;
                            listReq.UseBinary = true;
                            listReq.UsePassive = true;
                            listReq.KeepAlive = false;
                            // The reader is opened and disposed without reading the listing; only
                            // whether GetResponse succeeds matters.
                            using (var resp = (FtpWebResponse)listReq.GetResponse())
                            using (var s = resp.GetResponseStream())
                            using (var sr = new StreamReader(s ?? Stream.Null)) { }
                            return true;
                        }
                        catch (System.Net.WebException)
                        {
                            return false;
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    };

                    // 尝试转义后的路径
                    if (TryList(escaped))
                    {
                        current = current + "/" + escaped;
                        continue;
                    }

                    // 尝试原始名称（某些服务器可以处理）
                    if (TryList(orig))
                    {
                        current = current + "/" + orig;
                        continue;
                    }

                    // 再次尝试列出转义后的路径
                    try
                    {
                        // This third listing of the escaped name runs outside TryList, so its
                        // WebException is kept as listEx for the failure log.
                        var relistReq = (FtpWebRequest)WebRequest.Create(current + "/" + escaped);
                        relistReq.Method = WebRequestMethods.Ftp.ListDirectory;
                        relistReq.Credentials = credential;
                        relistReq.UseBinary = true;
                        relistReq.UsePassive = true;
                        relistReq.KeepAlive = false;
                        using (var relistResp = (FtpWebResponse)relistReq.GetResponse())
                        using (var relistStream = relistResp.GetResponseStream())
                        using (var relistReader = new StreamReader(relistStream ?? Stream.Null)) { }
                        current = current + "/" + escaped;
                        continue;
                    }
                    catch (System.Net.WebException listEx)
                    {
                        // 测试当前路径是否为文件
                        try
                        {
                            // The SIZE request is sent to current, the deepest path confirmed so
                            // far. A reply without error is logged as IsFile and makes the whole
                            // method return false.
                            var sizeReq = (FtpWebRequest)WebRequest.Create(current);
                            sizeReq.Method = WebRequestMethods.Ftp.GetFileSize;
                            sizeReq.Credentials = credential;
                            sizeReq.UseBinary = true;
                            sizeReq.UsePassive = true;
                            sizeReq.KeepAlive = false;
                            using (sizeReq.GetResponse()) { }
                            // 文件存在，说明这不是一个目录
                            try { Apewer.Logger.Write("FtpClient", "Host = " + this.Host, "DirectoryExists", "Path=" + current + ", ListError=IsFile"); } catch { }
                            return false;
                        }
                        catch (System.Net.WebException)
                        {
                            // 不是文件或无法确定——尝试创建
                            var parentPath = requestUri + "/" + string.Join("/", segments.Take(i + 1));
                            object dirLock;
                            // The dictionary is guarded by its own lock because Dictionary is not
                            // thread-safe. Entries are never removed, so it gains one entry per
                            // distinct folder URI attempted.
                            lock (_dirLocksDictLock)
                            {
                                if (!_dirLocks.TryGetValue(parentPath, out dirLock))
                                {
                                    dirLock = new object();
                                    _dirLocks[parentPath] = dirLock;
                                }
                            }
                            bool created = false;
                            // Holding the per-folder lock across the recheck and MKD means a
                            // thread that waited here finds the folder already listable and skips
                            // creating it.
                            lock (dirLock)
                            {
                                // 再次检查是否有其他线程已创建目录
                                if (TryList(escaped))
                                {
                                    current = current + "/" + escaped;
                                    // continue inside the lock releases it and moves to the next
                                    // segment, bypassing the created check below.
                                    continue;
                                }
                                if (TryList(orig))
                                {
                                    current = current + "/" + orig;
                                    continue;
                                }

                                // 使用指数退避重试创建，减少瞬态竞争或锁引起的故障
                                var retryDelays = new[] { 100, 300, 1000 };
                                // Each attempt tries the escaped name and then the raw name. After
                                // a failed attempt it sleeps 100, 300, then 1000 ms, up to 1.4 s
                                // in all, while still holding the folder lock.
                                for (int attempt = 0; attempt < retryDelays.Length; attempt++)
                                {
                                    try
                                    {
                                        var mkReq = (FtpWebRequest)WebRequest.Create(current + "/" + escaped);
                                        mkReq.Method = WebRequestMethods.Ftp.MakeDirectory;
                                        mkReq.Credentials = credential;
                                        mkReq.UseBinary = true;
                                        mkReq.UsePassive = true;
                                        mkReq.KeepAlive = false;
                                        using (mkReq.GetResponse()) { }
                                        current = current + "/" + escaped;
                                        created = true;
                                        break;
                                    }
                                    catch (System.Net.WebException ex)
                                    {
                                        // 先尝试转义形式 - 处理并发创建竞赛
                                        try
                                        {
                                            // When the error carries no FTP reply, ex.Message is
                                            // tested instead. A match on the keywords counts as
                                            // the folder now being present under the escaped name.
                                            var resp = ex.Response as FtpWebResponse;
                                            var desc = resp?.StatusDescription ?? ex.Message ?? "";
                                            var desclower = desc.ToLower();
                                            if ((desclower.IndexOf("already exists") >= 0 || desclower.IndexOf("file exists") >= 0 || desclower.Contains("exists") || desclower.Contains("已存在") || desclower.Contains("存在")) && !desclower.Contains("不存在") && !desclower.Contains("not exist"))
                                            {
                                                current = current + "/" + escaped;
                                                created = true;
                                                break;
                                            }

                                            // 如果服务器表示“文件不可用”，则停止重试
                                            if (resp != null && resp.StatusCode == System.Net.FtpStatusCode.ActionNotTakenFileUnavailable)
                                                return false;
                                        }
                                        catch { }

                                        try
                                        {
                                            // The raw-name MKD runs in the same attempt, right
                                            // after the escaped one fails.
                                            var mkReq2 = (FtpWebRequest)WebRequest.Create(current + "/" + orig);
                                            mkReq2.Method = WebRequestMethods.Ftp.MakeDirectory;
                                            mkReq2.Credentials = credential;
                                            mkReq2.UseBinary = true;
                                            mkReq2.UsePassive = true;
                                            mkReq2.KeepAlive = false;
                                            using (mkReq2.GetResponse()) { }
                                            current = current + "/" + orig;
                                            created = true;
                                            break;
                                        }
                                        catch (System.Net.WebException ex2)
                                        {
                                            try
                                            {
                                                var resp2 = ex2.Response as FtpWebResponse;
                                                var desc2 = resp2?.StatusDescription ?? ex2.Message ?? "";
                                                var desclower2 = desc2.ToLower();
                                                if ((desclower2.IndexOf("already exists") >= 0 || desclower2.IndexOf("file exists") >= 0 || desclower2.Contains("exists") || desclower2.Contains("已存在") || desclower2.Contains("存在")) && !desclower2.Contains("不存在") && !desclower2.Contains("not exist"))
                                                {
                                                    current = current + "/" + orig;
                                                    created = true;
                                                    break;
                                                }

                                                // 如果服务器表示“文件不可用”，则停止重试 - 服务器可能有一个冲突的文件
                                                if (resp2 != null && resp2.StatusCode == System.Net.FtpStatusCode.ActionNotTakenFileUnavailable)
                                                    return false;
                                            }
                                            catch { }
                                        }
                                    }
                                    // Reached only when neither name was created in this attempt.
                                    // The delay is also taken after the last attempt, before
                                    // giving up.
                                    try { System.Threading.Thread.Sleep(retryDelays[attempt]); } catch { }
                                }
                            }

                            if (!created)
                            {
                                // 记录最终创建失败的诊断
                                try { var listResp = listEx.Response as FtpWebResponse; var serverMsg = listResp != null ? string.Format("Status={0} {1}, Desc={2}", (int)listResp.StatusCode, listResp.StatusCode, listResp.StatusDescription) : listEx.Message; Apewer.Logger.Write("FtpClient", "Host = " + this.Host, "DirectoryExists", "Path=" + current + ", ListError=" + serverMsg + ", MkError=CreateFailedAfterRetries"); } catch { }
                                // The log reports the listing failure kept in listEx, not the MKD
                                // errors, and current still points at the parent folder.
                                return false;
                            }
                        }
                    }
                }

                // Reached only when every segment was listed or created.
                return true;
            }
            catch
            {
                // Catches anything left over, such as a malformed URI from WebRequest.Create, and
                // reports it as not existing.
                return false;
            }
        }

        /// <summary>
        /// LastError is empty on success. On failure it holds the most recently recorded server
        /// reply or exception text.
        /// </summary>
        private sealed class DirCheckResult { public bool Exists; public string LastError; }
        /// <summary>
        /// Static, so the per-folder locks are shared across all FtpClient instances. Keys include
        /// the host URI, so the same path on two hosts gets separate locks.
        /// </summary>
        private static readonly object _dirLocksDictLock = new object();
        private static readonly System.Collections.Generic.Dictionary<string, object> _dirLocks = new System.Collections.Generic.Dictionary<string, object>();

        /// <summary>
        /// Walks the segments like DirectoryExists but goes straight to creation after two failed
        /// listings, with no third listing and no SIZE probe. It keeps the last error text for
        /// Upload's messages. The failure log call is not wrapped, so an exception from it falls to
        /// the outer catch and is still reported as a failure.
        /// </summary>
        private DirCheckResult DirectoryExistsWithDetail(string remotePath)
        {
            string lastError = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(remotePath)) return new DirCheckResult { Exists = true, LastError = string.Empty };
                remotePath = remotePath.Replace('\\', '/');

                var requestUri = Host.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ? Host.TrimEnd('/') : "ftp://" + Host.TrimEnd('/');
                var segments = remotePath.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length == 0) return new DirCheckResult { Exists = true, LastError = string.Empty };

                NetworkCredential credential = !string.IsNullOrEmpty(Username) ? new NetworkCredential(Username, Password ?? "") : new NetworkCredential("anonymous","");

                string current = requestUri;
                for (int i = 0; i < segments.Length; i++)
                {
                    var orig = segments[i];
                    var escaped = Uri.EscapeUriString(orig);

                    // On failure the error is formatted as "Status=<code> <enum name>,
                    // Desc=<reply>", or as the exception message when there is no FTP reply.
                    Func<string, DirCheckResult> TryList = (p) =>
                    {
                        try
                        {
                            var listReq = (FtpWebRequest)WebRequest.Create(current + "/" + p);
                            listReq.Method = WebRequestMethods.Ftp.ListDirectory;
                            listReq.Credentials = credential;
                            listReq.UseBinary = true;
                            listReq.UsePassive = true;
                            listReq.KeepAlive = false;
                            using (var resp = (FtpWebResponse)listReq.GetResponse())
                            using (var s = resp.GetResponseStream())
                            using (var sr = new StreamReader(s ?? Stream.Null)) { }
                            return new DirCheckResult { Exists = true, LastError = string.Empty };
                        }
                        catch (System.Net.WebException wex)
                        {
                            var resp = wex.Response as FtpWebResponse;
                            return new DirCheckResult { Exists = false, LastError = resp != null ? string.Format("Status={0} {1}, Desc={2}", (int)resp.StatusCode, resp.StatusCode, resp.StatusDescription) : wex.Message };
                        }
                        catch (Exception ex)
                        {
                            return new DirCheckResult { Exists = false, LastError = ex.Message };
                        }
                    };

                    // 尝试转义后的路径
                    var r = TryList(escaped);
                    if (r.Exists) { current = current + "/" + escaped; continue; }
                    // Each failed step overwrites lastError, so after both listings it holds the
                    // raw name's error.
                    lastError = r.LastError;

                    // 尝试原始名称（某些服务器可以处理）
                    r = TryList(orig);
                    if (r.Exists) { current = current + "/" + orig; continue; }
                    lastError = r.LastError;

                    // 尝试创建目录 - 序列化父级中的创建以避免竞争
                    var parentPathFull = requestUri + "/" + string.Join("/", segments.Take(i + 1));
                    object dirLock;
                    lock (_dirLocksDictLock)
                    {
                        if (!_dirLocks.TryGetValue(parentPathFull, out dirLock))
                        {
                            dirLock = new object();
                            _dirLocks[parentPathFull] = dirLock;
                        }
                    }
                    bool created = false;
                    lock (dirLock)
                    {
                        // 重新检查是否有其他线程已创建目录
                        if (TryList(escaped).Exists)
                        {
                            current = current + "/" + escaped;
                            continue;
                        }
                        if (TryList(orig).Exists)
                        {
                            current = current + "/" + orig;
                            continue;
                        }

                        // 使用指数退避重试创建多次
                        var retryDelays = new[] { 100, 300, 1000 };
                        for (int attempt = 0; attempt < retryDelays.Length; attempt++)
                        {
                            try
                            {
                                var mkReq = (FtpWebRequest)WebRequest.Create(current + "/" + escaped);
                                mkReq.Method = WebRequestMethods.Ftp.MakeDirectory;
                                mkReq.Credentials = credential;
                                mkReq.UseBinary = true;
                                mkReq.UsePassive = true;
                                mkReq.KeepAlive = false;
                                using (mkReq.GetResponse()) { }
                                current = current + "/" + escaped;
                                created = true;
                                break;
                            }
                            catch (System.Net.WebException ex)
                            {
                                // The "FTP <code> <name>: <reply>" format differs from the one
                                // used by TryList, so LastError's shape tells which step failed
                                // last.
                                lastError = CaptureFtpError(ex);

                                var resp = ex.Response as FtpWebResponse;
                                // Only the reply description is tested here, not ex.Message, so a
                                // failure without an FTP reply never counts as "exists".
                                var desc = (resp?.StatusDescription ?? "").ToLower();
                                // "exists" also matches "already exists" and "file exists", and
                                // "存在" matches "已存在", so the first test in each pair only narrows
                                // the check. Any reply containing these words is taken as the
                                // folder now being present, and the walk goes on under that name,
                                // unless it says the folder does not exist ("不存在", "not exist").
                                if ((desc.Contains("already exists") || desc.Contains("file exists") || desc.Contains("exists") || desc.Contains("已存在") || desc.Contains("存在")) && !desc.Contains("不存在") && !desc.Contains("not exist"))
                                {
                                    current = current + "/" + escaped;
                                    created = true;
                                    break;
                                }

                                // 如果服务器说“文件不可用”，则停止重试 - 可能已经存在一个冲突的文件
                                if (resp != null && resp.StatusCode == System.Net.FtpStatusCode.ActionNotTakenFileUnavailable)
                                    return new DirCheckResult { Exists = false, LastError = lastError };

                                // 尝试原始名称
                                try
                                {
                                    var mkReq2 = (FtpWebRequest)WebRequest.Create(current + "/" + orig);
                                    mkReq2.Method = WebRequestMethods.Ftp.MakeDirectory;
                                    mkReq2.Credentials = credential;
                                    mkReq2.UseBinary = true;
                                    mkReq2.UsePassive = true;
                                    mkReq2.KeepAlive = false;
                                    using (mkReq2.GetResponse()) { }
                                    current = current + "/" + orig;
                                    created = true;
                                    break;
                                }
                                catch (System.Net.WebException ex2)
                                {
                                    lastError = CaptureFtpError(ex2);
                                    var resp2 = ex2.Response as FtpWebResponse;
                                    var desc2 = (resp2?.StatusDescription ?? "").ToLower();
                                    if ((desc2.Contains("already exists") || desc2.Contains("file exists") || desc2.Contains("exists") || desc2.Contains("已存在") || desc2.Contains("存在")) && !desc2.Contains("不存在") && !desc2.Contains("not exist"))
                                    {
                                        current = current + "/" + orig;
                                        created = true;
                                        break;
                                    }
                                }
                            }
                            // The same 100/300/1000 ms back-off as DirectoryExists, taken while
                            // the folder lock is held.
                            try { System.Threading.Thread.Sleep(retryDelays[attempt]); } catch { }
                        }
                    }

                    // created is false only when all three attempts failed without a keyword
                    // match.
                    if (!created)
                    {
                        // 记录最终创建失败的诊断
                        Apewer.Logger.Write(
                            "FtpClient",
                            "Host = " + this.Host,
                            "DirectoryExistsWithDetail",
                            "Path=" + current + ", Segment=" + orig + ", CreateFailed, LastError=" + lastError);

                        return new DirCheckResult { Exists = false, LastError = lastError };
                    }
                }

                // Every segment was listed or created, so the whole chain now exists.
                return new DirCheckResult { Exists = true, LastError = string.Empty };
            }
            catch (Exception ex)
            {
                // Covers exceptions such as an invalid URI or a failing Logger call, keeping their
                // message as the error.
                lastError = ex.Message;
                return new DirCheckResult { Exists = false, LastError = lastError };
            }
        }

        /// <summary>
        /// Prefers the FTP status code, enum name and reply description. If reading them fails or
        /// there is no reply, it falls back to the exception message.
        /// </summary>
        private static string CaptureFtpError(System.Net.WebException ex)
        {
            try
            {
                var resp = ex.Response as FtpWebResponse;
                if (resp != null)
                    return string.Format("FTP {0} {1}: {2}", (int)resp.StatusCode, resp.StatusCode, resp.StatusDescription);
            }
            catch { }
            return ex.Message;
        }

        /// <summary>
        /// Sends SIZE and returns true on any reply that raises no exception. A blank path returns
        /// false without a request.
        /// </summary>
        public bool FileExists(string remotePath)
        {
            if (string.IsNullOrWhiteSpace(remotePath)) return false;
            // Leading slashes are trimmed so the path joins the host with a single slash, as in
            // Upload.
            string normalized = remotePath.Replace('\\', '/').TrimStart('/');
            var requestUri = Host.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ? Host.TrimEnd('/') : "ftp://" + Host.TrimEnd('/');
            requestUri = requestUri + "/" + normalized;

            try
            {
                var request = (FtpWebRequest)WebRequest.Create(requestUri);
                request.Method = WebRequestMethods.Ftp.GetFileSize;
                request.Credentials = !string.IsNullOrEmpty(Username) ? new NetworkCredential(Username, Password ?? "") : new NetworkCredential("anonymous","");
                request.UseBinary = true;
                request.UsePassive = true;
                request.KeepAlive = false;

                using (request.GetResponse()) { }
                return true; // 文件存在
            }
            catch (System.Net.WebException exf)
            {
                // Both branches return false, so a server refusal such as 550 and a connection
                // failure give the same answer. Exceptions other than WebException are not caught
                // here.
                var resp = exf.Response as FtpWebResponse;
                if (resp != null)
                {
                    return false;
                }

                // 其他异常情况：遇到问题则返回 false
                return false;
            }
        }
    }
}
