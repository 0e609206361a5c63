/*
 * Receives JSON messages from the studio pages for the voice assistant. "assistant-live-state"
 * carries the page's voice-session state (active, status) into the window's tray and floating
 * widget and gets no reply. Three requests work on the installed-program catalog: listing it,
 * adding a program chosen in a file dialog, and launching one by id. Each request gets a posted
 * reply with the same type and request_id, plus ok, data and error fields. Messages are taken only
 * from pages on the service origin, and one request runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Talreto {
    internal sealed class AssistantBridge {
        private readonly StudioWindow owner; private readonly CoreWebView2 view; private readonly Uri origin;
        /// <summary>
        /// The last discovered catalog; launch ids are valid only for the catalog that listed them.
        /// </summary>
        private Task<InstalledApps> catalog; private bool busy; private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        public AssistantBridge(StudioWindow owner, CoreWebView2 view, Uri origin, string root) { this.owner = owner; this.view = view; this.origin = origin; view.WebMessageReceived += Receive; }
        private static string Read(Dictionary<string, object> data, string key) { object raw; return data.TryGetValue(key, out raw) ? raw as string : null; }
        private bool IsStudio(string address) { Uri parsed; return Uri.TryCreate(address, UriKind.Absolute, out parsed) && parsed.Scheme == origin.Scheme && parsed.Host == origin.Host && parsed.Port == origin.Port && parsed.UserInfo.Length == 0; }
        private async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
            if (!IsStudio(args.Source) || !IsStudio(view.Source)) return;
            Dictionary<string, object> message;
            try { message = json.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson); } catch (Exception) { return; }
            if (message == null) return;
            string type = Read(message, "type"), requestId = Read(message, "request_id");
            // Only the JSON boolean true turns the session on; the widget follows the tray state
            // that SetLiveState has just set.
            if (type == "assistant-live-state") { object active; bool on = message.TryGetValue("active", out active) && true.Equals(active); owner.SetLiveState(on); owner.SetAssistantWidget(on, Read(message, "status")); return; }
            if (string.IsNullOrEmpty(requestId) || requestId.Length > 96 || type != "assistant-apps" && type != "assistant-app-add" && type != "assistant-app-launch") return;
            if (busy) { Reply(type, requestId, null, "Сначала завершите открытое действие."); return; }
            busy = true;
            try {
                // Listing always scans again, so programs installed since the last list appear.
                if (type == "assistant-apps" || catalog == null) catalog = InstalledApps.Discover();
                InstalledApps apps = await catalog;
                if (type == "assistant-apps") Reply(type, requestId, apps.List(), null);
                else if (type == "assistant-app-launch") Reply(type, requestId, apps.Launch(Read(message, "id")), null);
                else { string path = Choose(); object added = path == null ? null : apps.Remember(path); Reply(type, requestId, added, path == null ? "Выбор программы отменён." : added == null ? "Эту программу нельзя добавить." : null); }
            }
            catch (Exception caught) { Reply(type, requestId, null, caught.GetBaseException().Message); }
            finally { busy = false; }
        }
        private string Choose() { using (OpenFileDialog dialog = new OpenFileDialog()) { dialog.Title = "Выберите программу для помощника TALRETO"; dialog.Filter = "Программы (*.exe)|*.exe"; dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null; } }
        private void Reply(string type, string requestId, object data, string error) { try { if (IsStudio(view.Source)) view.PostWebMessageAsJson(json.Serialize(new { type = type, request_id = requestId, ok = error == null, data = data, error = error })); } catch (InvalidOperationException) { } }
    }
}
