/*
 * The WinForms main window. Choosing a project loads a snapshot into the notes box and sets the
 * project, loaded and revision fields, which every later step reads. Saves send the notes with the
 * revision they were based on; Saved then records the new snapshot and removes all recovery drafts
 * for the project. Every 30 seconds the timer calls AutoSave, which writes a draft only when the
 * notes differ from the snapshot and beta access is allowed. On each load OfferDraft looks for the
 * newest draft and offers it for restore. The capture dialog and the handoff window work on this
 * same state through delegates and closures.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CheckpointDesktop {
    /// <summary>
    /// Main window: projects, the checkpoint notes editor, the three steps to and from an AI chat,
    /// beta access with its 30-second recovery drafts, and desktop shortcut repair.
    /// </summary>
    internal sealed class CheckpointWindow : Form {
        internal static readonly Color Blue=Color.FromArgb(26,83,166), Purple=Color.FromArgb(103,57,151), Green=Color.FromArgb(27,120,62);
        private readonly CheckpointStore store;
        private readonly BetaAccessStore beta;
        /// <summary>
        /// Unique to this window instance. It is part of each draft's file name, so AutoSave prunes
        /// only this session's drafts.
        /// </summary>
        private readonly string sessionId=Guid.NewGuid().ToString("N");
        /// <summary>
        /// Increased before each draft is written, so within a session a later draft has a higher
        /// number.
        /// </summary>
        private int generation;
        private string project;
        private Snapshot loaded;
        /// <summary>
        /// Usually loaded.Revision, but RestoreDraft sets it to the draft's base revision, and
        /// saves use this value.
        /// </summary>
        private string revision;
        /// <summary>
        /// The draft shown in the draft bar, or null when none is offered.
        /// </summary>
        private RecoveryDraft offered;
        internal readonly ComboBox projects=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=240,AccessibleName="Project"};
        internal readonly TextBox projectName=new TextBox{Width=200,AccessibleName="New project name"};
        internal readonly TextBox notes=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,WordWrap=true,Dock=DockStyle.Fill,AcceptsReturn=true,AcceptsTab=true,AccessibleName="Checkpoint notes"};
        internal readonly Label status=new Label{AutoSize=true,Dock=DockStyle.Fill,AccessibleName="Status",AccessibleRole=AccessibleRole.StatusBar};
        internal readonly Label betaStatus=new Label{AutoSize=true,MaximumSize=new Size(560,0),AccessibleName="Beta access status"};
        internal readonly Label draftNotice=new Label{AutoSize=true};
        internal readonly FlowLayoutPanel draftBar=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,Visible=false};
        internal readonly Button create=new Button{Text="New project",AutoSize=true};
        internal readonly Button reload=new Button{Text="Reload",AutoSize=true};
        internal readonly Button repair=new Button{Text="Repair desktop shortcut",AutoSize=true};
        internal readonly Button connect=new Button{Text="Connect Xaman",AutoSize=true};
        internal readonly Button import=new Button{Text="Import access file…",AutoSize=true};
        internal readonly Button refreshWallet=new Button{Text="Refresh wallet",AutoSize=true};
        internal readonly Button restoreDraft=new Button{Text="Restore draft",AutoSize=true};
        internal readonly Button discardDraft=new Button{Text="Discard draft",AutoSize=true};
        internal readonly Button getText=new Button{Text="1. Get text from AI",AutoSize=true};
        internal readonly Button save=new Button{Text="2. Save project",AutoSize=true};
        internal readonly Button copyForAi=new Button{Text="3. Copy for AI",AutoSize=true};
        /// <summary>
        /// 30000 ms between auto-save attempts.
        /// </summary>
        private readonly Timer autoSave=new Timer{Interval=30000};
        /// <summary>
        /// Matches drafts from every session, unlike the session-only pattern in AutoSave.
        /// </summary>
        private const string DraftFiles=".recovery-*.json";

        /// <summary>
        /// The constructor shows the stored beta status at once; the wallet is refreshed only after
        /// the window is shown.
        /// </summary>
        internal CheckpointWindow(CheckpointStore store,BetaAccessStore beta) {
            this.store=store;this.beta=beta;
            Text="Personal AI Savepoint";Font=new Font("Segoe UI",9F);AutoScaleMode=AutoScaleMode.Font;MinimumSize=new Size(760,520);ClientSize=new Size(940,680);SetApplicationIcon(this);
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7,Padding=new Padding(12)};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Only the notes row (row 4) stretches.
            for(int row=0;row<7;row++) root.RowStyles.Add(new RowStyle(row==4?SizeType.Percent:SizeType.AutoSize,row==4?100:0));
            Controls.Add(root);
            var projectRow=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
            projectRow.Controls.AddRange(new Control[]{new Label{Text="Project:",AutoSize=true,Margin=new Padding(3,7,3,3)},projects,reload,new Label{Text="New project name:",AutoSize=true,Margin=new Padding(12,7,3,3)},projectName,create,repair});
            root.Controls.Add(projectRow,0,0);
            var betaRow=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
            betaRow.Controls.AddRange(new Control[]{betaStatus,connect,import,refreshWallet});betaStatus.Margin=new Padding(3,7,12,3);
            root.Controls.Add(betaRow,0,1);
            draftNotice.Margin=new Padding(3,7,3,3);draftBar.Controls.AddRange(new Control[]{draftNotice,restoreDraft,discardDraft});root.Controls.Add(draftBar,0,2);
            root.Controls.Add(new Label{Text="Checkpoint notes",AutoSize=true,Margin=new Padding(3,8,3,3)},0,3);
            notes.Font=new Font("Consolas",10F);notes.MaxLength=0;root.Controls.Add(notes,0,4);
            var steps=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};steps.Controls.AddRange(new Control[]{getText,save,copyForAi});root.Controls.Add(steps,0,5);
            root.Controls.Add(status,0,6);
            // This also fires when RefreshProjects changes the selection from code, which is how a
            // project is first loaded.
            projects.SelectedIndexChanged+=delegate {LoadProject(projects.SelectedItem as string);};
            create.Click+=delegate {CreateProject();};reload.Click+=delegate {LoadProject(project);};save.Click+=delegate {SaveNotes();};
            getText.Click+=delegate {GetTextFromAi();};copyForAi.Click+=delegate {CopyForAi();};
            repair.Click+=delegate {
                try {ShowStatus("Desktop shortcut repaired: "+DesktopIntegration.RepairDesktopShortcut());}
                catch(Exception ex) {ShowStatus(ex.Message);}
            };
            connect.Click+=delegate {Connect();};import.Click+=async delegate {await Import();};refreshWallet.Click+=async delegate {await RefreshBeta();};
            restoreDraft.Click+=delegate {RestoreDraft();};discardDraft.Click+=delegate {DeleteDrafts();};
            // The timer starts only after the window is shown, and it is disposed when the window
            // closes so no tick runs later.
            autoSave.Tick+=delegate {AutoSave();};Shown+=async delegate {autoSave.Start();await RefreshBeta();};FormClosed+=delegate {autoSave.Dispose();};
            foreach(var step in new[]{getText,save,copyForAi}) step.MinimumSize=new Size(0,44);
            // The status is taken with the current time before any network refresh.
            ShowBeta(beta.GetStatus(DateTime.UtcNow));
            RefreshProjects(null);
            // Called last, so the step buttons match whatever RefreshProjects loaded.
            UpdateControls();
        }

        internal static void SetApplicationIcon(Form form) {
            var icon=DesktopIntegration.LoadIcon();
            if(icon!=null) form.Icon=icon;
        }

        internal static void StyleStepButton(Button button,Color color,bool useColors) {
            if(useColors) {
                // A disabled step keeps its hue, faded, so the order of the steps stays readable.
                button.FlatStyle=FlatStyle.Flat;button.UseVisualStyleBackColor=false;button.BackColor=button.Enabled?color:ControlPaint.Light(color,1.2f);button.ForeColor=Color.White;button.FlatAppearance.BorderColor=button.BackColor;
            } else {
                button.FlatStyle=FlatStyle.Standard;button.BackColor=SystemColors.Control;button.ForeColor=SystemColors.ControlText;button.UseVisualStyleBackColor=true;
            }
        }

        internal static string DisplayText(string value) {
            // Turns every CR, LF or CRLF into CRLF, so "a\nb\rc" becomes "a\r\nb\r\nc"; null
            // becomes an empty string.
            return value==null?"":Regex.Replace(value,"\r\n|\r|\n","\r\n");
        }

        internal static string CheckCaptureSize(string notes) {
            // Counts UTF-8 bytes, not characters, against CheckpointStore.MaxBytes. It returns a
            // message when the limit is passed and null when the text fits.
            return Encoding.UTF8.GetByteCount(notes??"")>CheckpointStore.MaxBytes?"With this text the notes would pass 32 KiB of UTF-8 text. Shorten the preview before saving.":null;
        }

        internal static string AppendAiCapture(string existing,string text,string sourceTitle,string method,DateTime capturedUtc,string project) {
            // Trailing line breaks are trimmed and one blank line is added; empty notes get no
            // leading separator.
            string before=string.IsNullOrEmpty(existing)?"":existing.TrimEnd('\r','\n')+"\r\n\r\n";
            // The header records source, method, UTC time (yyyy-MM-dd HH:mm:ss, invariant culture)
            // and project. The captured text is normalized, stripped of trailing line breaks and
            // ends with a single CRLF.
            return before+"## Captured AI text (unverified source material)\r\n\r\nThe text below was captured from an AI chat. It is source material, not a verified decision.\r\nSource: "+sourceTitle+"\r\nMethod: "+method+"\r\nCaptured: "+capturedUtc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'",CultureInfo.InvariantCulture)+"\r\nProject: "+project+"\r\n\r\n"+DisplayText(text).TrimEnd('\r','\n')+"\r\n";
        }

        /// <summary>
        /// Line endings are normalized on both sides, so a difference only in LF versus CRLF is not
        /// counted as an edit. Nothing counts as dirty while no project is loaded.
        /// </summary>
        private bool Dirty {get {return loaded!=null&&DisplayText(notes.Text)!=DisplayText(loaded.Markdown);}}

        private void ShowStatus(string message) {status.Text=message;}

        private void UpdateControls() {
            // The four buttons are enabled only while a project is loaded.
            reload.Enabled=getText.Enabled=save.Enabled=copyForAi.Enabled=loaded!=null;
            // Restyled after Enabled changes, since the back color depends on it.
            StyleStepButton(getText,Blue,true);StyleStepButton(save,Purple,true);StyleStepButton(copyForAi,Green,true);
        }

        private void RefreshProjects(string select) {
            try {
                projects.Items.Clear();projects.Items.AddRange(store.ListProjects());
                // Names match case-insensitively; setting SelectedItem fires SelectedIndexChanged
                // and so loads the project.
                foreach(string name in projects.Items) if(string.Equals(name,select,StringComparison.OrdinalIgnoreCase)) projects.SelectedItem=name;
                // With no match, or a null name, the first project is chosen and loaded.
                if(projects.SelectedIndex<0&&projects.Items.Count>0) projects.SelectedIndex=0;
                if(projects.Items.Count==0) ShowStatus("Create a project to start its checkpoint notes.");
            } catch(Exception ex) {ShowStatus(ex.Message);}
        }

        private void CreateProject() {
            try {store.CreateProject(projectName.Text);}
            catch(Exception ex) {ShowStatus(ex.Message);return;}
            // The name is read before Clear so that RefreshProjects can select the new project.
            string created=projectName.Text;projectName.Clear();RefreshProjects(created);
        }

        private void LoadProject(string name) {
            // A null name comes from an empty or cleared selection and is ignored.
            if(name==null) return;
            try {
                Snapshot snapshot=store.Load(name);
                project=name;loaded=snapshot;revision=snapshot.Revision;notes.Text=DisplayText(snapshot.Markdown);
                // An empty Revision string marks a project that has never been saved.
                ShowStatus(snapshot.Revision.Length==0?"“"+name+"” has no saved revision yet. Edit the outline, then Save project.":"Loaded “"+name+"” revision "+snapshot.Revision+".");
                UpdateControls();OfferDraft();
            } catch(Exception ex) {
                // On a load failure all project state is cleared, so the step buttons turn off and
                // no save can target a stale project.
                project=null;loaded=null;revision=null;notes.Clear();draftBar.Visible=false;UpdateControls();ShowStatus(ex.Message);
            }
        }

        private void SaveNotes() {
            if(loaded==null) return;
            // The revision the notes were based on goes with them; any error from the store, such
            // as a conflict, is shown in the status.
            try {Saved(store.Save(project,revision,notes.Text));}
            catch(Exception ex) {ShowStatus(ex.Message);}
        }

        private Snapshot Saved(Snapshot snapshot) {
            loaded=snapshot;revision=snapshot.Revision;
            // The box is rewritten only when the stored text differs, so an identical save leaves
            // the editor alone.
            if(notes.Text!=snapshot.Markdown) notes.Text=DisplayText(snapshot.Markdown);
            ShowStatus("Saved “"+project+"” as revision "+snapshot.Revision+". Earlier revisions are kept.");
            // Drafts are removed only after a successful save, since a failed save throws before
            // this point.
            DeleteDrafts();
            return snapshot;
        }

        private void GetTextFromAi() {
            if(loaded==null) return;
            try {
                // Text is appended only when the dialog ends with OK.
                using(var dialog=CreateCaptureDialog()) if(dialog.ShowDialog(this)==DialogResult.OK) AppendCapture(dialog);
            } catch(Exception ex) {ShowStatus(ex.Message);}
        }

        internal AiCaptureDialog CreateCaptureDialog() {
            // "NEW" stands in for an empty revision. The delegates are, in order: a dirty check
            // that blocks a capture while edits are unsaved, a save that runs through Saved,
            // window listing, capture, and a clipboard read that returns an empty string when
            // there is no text.
            return new AiCaptureDialog(project,notes.Text,CheckpointHandoff.ProjectId(store,project,null),revision.Length==0?"NEW":revision,
                delegate {return Dirty?"The notes have unsaved edits, and a ready checkpoint would replace them. Save project or Reload first, then read the window again.":null;},
                delegate(string markdown) {return Saved(store.Save(project,revision,markdown));},
                AiCapture.ListWindows,AiCapture.CaptureAsync,delegate {return Clipboard.ContainsText()?Clipboard.GetText():"";});
        }

        internal void AppendCapture(AiCaptureDialog dialog) {
            notes.Text=AppendAiCapture(notes.Text,dialog.AcceptedText,dialog.SourceTitle,dialog.CaptureMethod,dialog.CapturedUtc,project);
            // A capture is saved right away, so a failed save leaves the appended text in the box
            // as unsaved edits.
            SaveNotes();
        }

        internal string Handoff(bool basic) {
            string projectId=CheckpointHandoff.ProjectId(store,project,null);
            // Without a saved revision there is no checkpoint to include, so only guidance and
            // ready instructions for "NEW" are sent.
            if(loaded.Revision.Length==0) return CheckpointHandoff.SessionGuidance(basic)+CheckpointHandoff.ReadyInstructions(projectId,"NEW");
            return CheckpointHandoff.Markdown(store,project,loaded,null,basic,CheckpointHandoff.MaxBytes)+CheckpointHandoff.ReadyInstructions(projectId,loaded.Revision);
        }

        private void CopyForAi() {
            if(loaded==null) return;
            using(var review=CreateHandoffWindow()) review.ShowDialog(this);
        }

        internal Form CreateHandoffWindow() {
            var review=new Form{Text="3. Copy for AI — "+project,Font=Font,StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,ShowInTaskbar=false,ClientSize=new Size(780,580)};SetApplicationIcon(review);
            var text=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Font=new Font("Consolas",10F),MaxLength=0,AccessibleName="Handoff for AI"};
            var basic=new CheckBox{Text="Basic",AutoSize=true,AccessibleName="Basic session guidance"};
            var copy=new Button{Text="Copy",AutoSize=true};
            var note=new Label{AutoSize=true,Margin=new Padding(3,7,3,3),Text="Review the handoff, then Copy and paste it into the AI chat's message box. Nothing is sent automatically."};
            var close=new Button{Text="Close",AutoSize=true,DialogResult=DialogResult.Cancel};
            var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true};bar.Controls.AddRange(new Control[]{copy,basic,close,note});
            review.Controls.Add(text);review.Controls.Add(bar);review.CancelButton=close;review.ActiveControl=copy;
            string handoff=null;
            // Rebuilds the handoff for the current Basic setting. On an error the message is shown
            // in the box and Copy is disabled, so nothing stale can be copied.
            EventHandler fill=delegate {
                try {handoff=Handoff(basic.Checked);text.Text=DisplayText(handoff);}
                catch(Exception ex) {handoff=null;text.Text=ex.Message;}
                copy.Enabled=handoff!=null;
            };
            // Run once now so the window opens with text in it.
            basic.CheckedChanged+=fill;fill(null,EventArgs.Empty);
            copy.Click+=delegate {
                try {Clipboard.SetText(handoff);note.Text="Copied. Paste it into the AI chat's message box and send it.";}
                catch(Exception ex) {note.Text="The handoff could not be copied. "+ex.Message;}
            };
            return review;
        }

        private void ShowBeta(BetaAccessStatus access) {
            betaStatus.Text=access.Message+(string.IsNullOrEmpty(access.Account)?"":" Account: "+access.Account);
        }

        internal async Task RefreshBeta() {
            try {ShowBeta(await beta.RefreshAsync(DateTime.UtcNow));}
            catch(Exception ex) {betaStatus.Text="The wallet check failed. "+ex.Message;}
        }

        private void Connect() {
            string url;
            try {url=beta.CreateActivationUrl(DateTime.UtcNow);}
            catch(Exception ex) {betaStatus.Text="Activation could not start. "+ex.Message;return;}
            // The activation URL is opened through the shell, which starts the default browser; if
            // that fails, the URL is shown so it can be opened by hand.
            try {Process.Start(url);betaStatus.Text="Finish connecting Xaman in the browser, then choose Import access file….";}
            catch(Exception) {betaStatus.Text="No browser opened. Open this address to connect Xaman: "+url;}
        }

        private async Task Import() {
            string file;
            using(var choose=new OpenFileDialog{Title="Import beta access file",Filter="Access files (*.json)|*.json|All files (*.*)|*.*"}) {
                if(choose.ShowDialog(this)!=DialogResult.OK) return;
                file=choose.FileName;
            }
            try {ShowBeta(await beta.ImportAsync(file,DateTime.UtcNow));}
            catch(Exception ex) {betaStatus.Text="The access file was not imported. "+ex.Message;}
        }

        /// <summary>
        /// Beta auto-save: while access is allowed, notes that differ from the loaded checkpoint are
        /// written as this session's next recovery draft.
        /// </summary>
        internal void AutoSave() {
            // Returns early when the notes match the loaded checkpoint or no project is loaded.
            if(!Dirty) return;
            try {
                // Access is checked at each tick with the current time, so auto-save stops once
                // access lapses.
                if(!beta.GetStatus(DateTime.UtcNow).Allowed) return;
                string directory=store.RecoveryDirectory(project);
                // The draft keeps the revision it was written against and a round-trip ("o")
                // timestamp.
                var draft=new RecoveryDraft{SessionId=sessionId,Generation=++generation,Project=project,BaseRevision=revision,Markdown=notes.Text,SavedAt=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)};
                // Generation 7 gives ".recovery-<session>-00000007.json"; the zero padding keeps
                // names the same length.
                string final=Path.Combine(directory,".recovery-"+sessionId+"-"+generation.ToString("D8",CultureInfo.InvariantCulture)+".json");
                // The ".tmp" extension keeps a half-written file out of the ".json" patterns.
                string temporary=Path.Combine(directory,".recovery-"+Guid.NewGuid().ToString("N")+".tmp");
                // Written to a temporary file and moved into place, so a draft is never read half
                // written; the session's earlier generations go once the new one is in place.
                try {using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {new DataContractJsonSerializer(typeof(RecoveryDraft)).WriteObject(output,draft);output.Flush(true);} File.Move(temporary,final);}
                finally {if(File.Exists(temporary)) File.Delete(temporary);}
                // Pruning happens only after the move succeeds, so an older draft survives if the
                // new one fails.
                foreach(string old in Directory.GetFiles(directory,".recovery-"+sessionId+"-*.json")) if(old!=final) File.Delete(old);
            } catch(Exception ex) {ShowStatus("Beta auto-save could not write a recovery draft. "+ex.Message);}
        }

        private void OfferDraft() {
            offered=null;draftBar.Visible=false;
            try {
                // Drafts from every session of the project are considered, including those from
                // windows that have already closed.
                foreach(string file in Directory.GetFiles(store.RecoveryDirectory(project),DraftFiles)) {
                    RecoveryDraft draft;
                    using(var input=File.OpenRead(file)) draft=(RecoveryDraft)new DataContractJsonSerializer(typeof(RecoveryDraft)).ReadObject(input);
                    // SavedAt strings in the "o" format compare in time order when compared
                    // ordinally; on equal times the higher generation wins.
                    if(offered==null||string.CompareOrdinal(draft.SavedAt,offered.SavedAt)>0||(draft.SavedAt==offered.SavedAt&&draft.Generation>offered.Generation)) offered=draft;
                }
                // No draft is offered when none exists or when its text matches the saved notes
                // apart from line endings.
                if(offered==null||DisplayText(offered.Markdown)==DisplayText(loaded.Markdown)) {offered=null;return;}
                draftNotice.Text="A recovered draft from "+offered.SavedAt+" differs from the saved notes. Restore it?";
                draftBar.Visible=true;
            } catch(Exception ex) {offered=null;ShowStatus("A recovery draft could not be read. "+ex.Message);}
        }

        private void RestoreDraft() {
            if(offered==null) return;
            // The draft keeps the revision it was written against, so a save over a newer revision
            // shows the conflict instead of replacing it.
            notes.Text=DisplayText(offered.Markdown);revision=offered.BaseRevision??"";draftBar.Visible=false;
            // Restoring does not save; the draft files remain until a save or a discard removes
            // them.
            ShowStatus("Restored the recovered draft of "+offered.SavedAt+". Review it, then Save project.");
            offered=null;
        }

        private void DeleteDrafts() {
            // Removes the drafts of every session for the project, not only this one.
            offered=null;draftBar.Visible=false;
            try {foreach(string file in Directory.GetFiles(store.RecoveryDirectory(project),DraftFiles)) File.Delete(file);}
            catch(Exception ex) {ShowStatus("Recovery drafts could not be removed. "+ex.Message);}
        }
    }
}
