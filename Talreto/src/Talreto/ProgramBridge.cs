/*
 * The code receives JSON messages from a WebView2 chat page and handles three request types:
 * picking a folder, saving or updating a project, and opening a saved project's folder. It acts on
 * a message only when both the sender's address and the view's current address are the chat page
 * on the service origin. Each handled request gets a posted reply with the same type and
 * request_id, plus ok, data and error fields. A single busy flag lets one request run at a time.
 * Service calls POST JSON with the bearer token, and an error response becomes an exception whose
 * message is sent back to the page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Talreto {
    internal sealed class ProgramBridge {
        private readonly Form owner; private readonly CoreWebView2 view; private readonly Uri origin; private readonly string token;
        /// <summary>
        /// selectedDirectory holds the last folder chosen in Pick. Create skips the dialog only
        /// when the page's destination matches it, ignoring case.
        /// </summary>
        private string selectedDirectory; private bool busy; private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        public ProgramBridge(Form owner, CoreWebView2 view, Uri origin, string token) { this.owner = owner; this.view = view; this.origin = origin; this.token = token; view.WebMessageReceived += Receive; }
        /// <summary>
        /// Returns null when the key is missing or its value is not a string, so a numeric
        /// program_id reads as null.
        /// </summary>
        private static string Read(Dictionary<string, object> data, string key) { object raw; return data.TryGetValue(key, out raw) ? raw as string : null; }
        /// <summary>
        /// Requires an absolute URL with the origin's scheme, host and port, a path of /chat or
        /// /chat/, and no user info. The query and fragment are not checked, so /chat?x=1 passes
        /// but /chat/other fails.
        /// </summary>
        private bool IsChat(string address) { Uri parsed; return Uri.TryCreate(address, UriKind.Absolute, out parsed) && parsed.Scheme == origin.Scheme && parsed.Host == origin.Host && parsed.Port == origin.Port && parsed.AbsolutePath.TrimEnd('/') == "/chat" && parsed.UserInfo.Length == 0; }
        /// <summary>
        /// The initial path is used only if it exists. Cancelling returns null and keeps the
        /// earlier choice. Otherwise the full path is stored and returned.
        /// </summary>
        private string Pick(string initial) { using (FolderBrowserDialog dialog = new FolderBrowserDialog()) { dialog.Description = "Выберите папку, внутри которой TALRETO создаст проект"; dialog.ShowNewFolderButton = false; if (Directory.Exists(initial)) dialog.SelectedPath = initial; if (dialog.ShowDialog(owner) != DialogResult.OK) return null; selectedDirectory = Path.GetFullPath(dialog.SelectedPath); return selectedDirectory; } }
        private async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
            // Checking the view's current address as well drops messages that arrive after the
            // view has navigated away from the chat.
            if (!IsChat(args.Source) || !IsChat(view.Source)) return;
            Dictionary<string, object> message;
            // Malformed JSON is ignored without a reply, because no request_id is known yet.
            try { message = json.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson); } catch (Exception) { return; }
            if (message == null) return;
            string type = Read(message, "type"), requestId = Read(message, "request_id");
            // Unknown types, a missing request_id and IDs longer than 96 characters get no reply
            // at all.
            if (string.IsNullOrEmpty(requestId) || requestId.Length > 96 || type != "pick-program-folder" && type != "program-create" && type != "open-program-folder") return;
            // This refusal leaves busy untouched, so the running request still clears it in its
            // finally block.
            if (busy) { Reply(type, requestId, null, "Сначала завершите открытое действие."); return; }
            busy = true;
            try {
                // A cancelled pick is reported as an error with null data.
                if (type == "pick-program-folder") { string path = Pick(Read(message, "initial_path") ?? selectedDirectory); Reply(type, requestId, path == null ? null : new { path = path }, path == null ? "Выбор папки отменён." : null); }
                else if (type == "open-program-folder") { Dictionary<string, object> summary = await Call("/api/talreto/program-summary", new Dictionary<string, object> { { "chat_id", Read(message, "chat_id") }, { "program_id", Read(message, "program_id") } }); if (Read(summary, "state") != "created" || !IsChat(view.Source)) throw new InvalidOperationException("Сначала сохраните проект."); OpenProjectDirectory(Read(summary, "target")); Reply(type, requestId, summary, null); }
                else { Dictionary<string, object> result = await Create(message); Reply(type, requestId, result, result == null ? "Создание отменено." : null); }
            }
            catch (Exception caught) { Reply(type, requestId, null, caught.GetBaseException().Message); }
            finally { busy = false; }
        }
        /// <summary>
        /// Accepts only drive-letter paths that are already in normalised full form. C:\a\..\b
        /// fails the GetFullPath comparison, a UNC path fails the colon check, and mapped network
        /// drives are rejected.
        /// </summary>
        private static void OpenProjectDirectory(string path) {
            if (string.IsNullOrEmpty(path) || path.Length < 4 || path[1] != ':' || path[2] != '\\' || path.IndexOf('"') >= 0 || !string.Equals(path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase) || new DriveInfo(Path.GetPathRoot(path)).DriveType == DriveType.Network) throw new IOException("Открыть можно только локальную папку проекта.");
            // Walks from the folder up to the drive root, so a missing folder or any reparse point
            // along the way stops the call before Explorer starts.
            for (DirectoryInfo current = new DirectoryInfo(path); current != null; current = current.Parent) { if (!current.Exists || (current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка перемещена, удалена или содержит ссылку."); }
            // The quote check above keeps the quoted path a single argument. The process handle is
            // disposed at once, without waiting for Explorer.
            string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"); ProcessStartInfo info = new ProcessStartInfo(explorer, "\"" + path + "\""); info.UseShellExecute = false; using (Process.Start(info)) { }
        }
        private async Task<Dictionary<string, object>> Create(Dictionary<string, object> message) {
            // Only the JSON boolean true marks an update. The string "true" is treated as a new
            // save.
            object revision = null; bool update = message.TryGetValue("revision", out revision) && true.Equals(revision);
            // For a new save the dialog appears unless the destination equals the remembered
            // folder. For an update the destination passes through unchanged, even when null.
            string destination = Read(message, "destination"); if (!update && (selectedDirectory == null || !string.Equals(destination, selectedDirectory, StringComparison.OrdinalIgnoreCase))) destination = Pick(destination); if (!update && destination == null) return null;
            Dictionary<string, object> preview = await Call("/api/talreto/program-summary", new Dictionary<string, object> { { "chat_id", Read(message, "chat_id") }, { "program_id", Read(message, "program_id") }, { "destination", destination } });
            // A project the service already reports as created is returned without asking the
            // user.
            if (Read(preview, "state") == "created") return preview;
            // The page's flag must agree with the service's. If the page sends revision true but
            // the preview lacks it, the user is told to reload.
            object current; if (update != (preview.TryGetValue("revision", out current) && true.Equals(current))) throw new InvalidOperationException("Обновите чат и откройте предпросмотр заново.");
            if (!IsChat(view.Source)) return null;
            // No is the default button. The address is checked again after the box closes, because
            // the page may have navigated while it was open.
            if (MessageBox.Show(owner, (update ? "Разрешить обновить файлы проекта?\n\n" : "Разрешить сохранить проект в новой папке?\n\n") + Read(preview, "target") + (string.IsNullOrEmpty(Read(preview, "artifact_name")) ? "" : ("\n\nРезультат — " + Read(preview, "artifact_name") + "\nАвтоматического запуска нет.")), update ? "TALRETO — обновление проекта" : "TALRETO — создание проекта", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes || !IsChat(view.Source)) return null;
            // Sends the destination returned in the preview, not the page's value.
            return await Call("/api/talreto/create-program", new Dictionary<string, object> { { "chat_id", Read(message, "chat_id") }, { "program_id", Read(message, "program_id") }, { "destination", Read(preview, "destination") } });
        }
        private async Task<Dictionary<string, object>> Call(string route, Dictionary<string, object> payload) {
            // The proxy is disabled so the request goes straight to the origin.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(origin, route)); request.Method = "POST"; request.Proxy = null; request.ContentType = "application/json"; request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token; byte[] body = Encoding.UTF8.GetBytes(json.Serialize(payload)); request.ContentLength = body.Length;
            WebResponse response;
            // A failure with no response, such as a refused connection, becomes a generic error.
            // An HTTP error status falls through with its response.
            try { using (Stream output = await request.GetRequestStreamAsync()) await output.WriteAsync(body, 0, body.Length); using (WebResponse success = await request.GetResponseAsync()) return await Decode(success); } catch (WebException caught) { if (caught.Response == null) throw new InvalidOperationException("Не удалось связаться со службой TALRETO.", caught); response = caught.Response; }
            // The body's "error" string becomes the exception message, which Receive forwards to
            // the page.
            using (response) { Dictionary<string, object> result = await Decode(response); throw new InvalidOperationException(Read(result, "error") ?? "Не удалось создать проект."); }
        }
        private async Task<Dictionary<string, object>> Decode(WebResponse response) { using (StreamReader input = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return json.Deserialize<Dictionary<string, object>>(await input.ReadToEndAsync()); }
        /// <summary>
        /// Replies are dropped once the view has left the chat, and an InvalidOperationException
        /// while posting is swallowed.
        /// </summary>
        private void Reply(string type, string requestId, object data, string error) { try { if (IsChat(view.Source)) view.PostWebMessageAsJson(json.Serialize(new { type = type, request_id = requestId, ok = error == null, data = data, error = error })); } catch (InvalidOperationException) { } }
    }
}
