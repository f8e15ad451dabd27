/*
 * Gets AI-written text into a project in one of two ways, through a modal WinForms dialog. The
 * Read path captures the one window the user picks with the injected capture function. It parses
 * the result against the expected project id and base revision, then saves it at once through
 * saveReady and locks the dialog so only the receipt copy and Close remain. The clipboard path
 * instead places copied text in an editable preview; Save project closes with OK and leaves
 * appending to the caller through AcceptedText and the source properties. The busy, hasSource and
 * savedReady flags gate every control, and UpdateControls must run after each change to them.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CheckpointDesktop {
    /// <summary>
    /// Only the clipboard path ends with DialogResult.OK; after a Read save the Cancel button is
    /// relabelled Close but still returns Cancel, so callers should read AcceptedText, SourceTitle,
    /// CaptureMethod and CapturedUtc only on OK.
    /// </summary>
    internal sealed class AiCaptureDialog : Form {
        private readonly string project;
        private readonly string existing;
        private readonly Func<AiCaptureWindow[]> listWindows;
        private readonly Func<AiCaptureWindow, Task<AiCaptureResult>> capture;
        private readonly Func<string> readClipboard;
        private readonly string expectedProjectId;
        private readonly string expectedBaseRevision;
        /// <summary>
        /// Returns null when reading may proceed, otherwise a refusal message that ReadWindow shows
        /// in the notice without changing any state.
        /// </summary>
        private readonly Func<string> checkContext;
        /// <summary>
        /// Receives the parsed checkpoint text and returns the stored Snapshot, which ReadWindow
        /// accepts only if its Markdown equals that text and its Revision is non-empty.
        /// </summary>
        private readonly Func<string, Snapshot> saveReady;
        private readonly ComboBox windows = new ComboBox();
        private readonly TextBox preview = new TextBox();
        private readonly Label notice = new Label();
        private readonly Label sizeState = new Label();
        private readonly Button read = new Button{Text="Read && save checkpoint", AutoSize=true};
        private readonly Button clipboard = new Button{Text="Use copied text", AutoSize=true};
        private readonly Button refresh = new Button{Text="Refresh list", AutoSize=true};
        private readonly Button accept = new Button{AutoSize=true};
        private readonly Button copyReceipt = new Button{Text="Copy saved receipt for AI", AutoSize=true, Enabled=false};
        /// <summary>
        /// True only while a window capture is awaited; it blocks refresh, selection clearing and a
        /// second read during that time.
        /// </summary>
        private bool busy;
        /// <summary>
        /// True once the preview holds clipboard text from SetPreview; editing and Save project
        /// depend on it.
        /// </summary>
        private bool hasSource;
        private bool useStepColors = true;
        /// <summary>
        /// Non-null once a read checkpoint is confirmed saved; from then on the dialog is locked
        /// apart from the receipt copy and Close.
        /// </summary>
        private Snapshot savedReady;
        private readonly Button cancel = new Button{Text="Cancel", AutoSize=true, DialogResult=DialogResult.Cancel};
        internal string AcceptedText {get;private set;}
        internal string SourceTitle {get;private set;}
        internal string CaptureMethod {get;private set;}
        internal DateTime CapturedUtc {get;private set;}
        /// <summary>
        /// Wires the real window listing and capture, and a clipboard reader that returns an empty
        /// string when no text is copied.
        /// </summary>
        internal AiCaptureDialog(string project,string existing):this(project,existing,AiCapture.ListWindows,AiCapture.CaptureAsync,delegate {return Clipboard.ContainsText()?Clipboard.GetText():"";}) {}
        /// <summary>
        /// Passes null for project id, base revision, checkContext and saveReady, so UpdateControls
        /// keeps Read disabled and only copied text can be used.
        /// </summary>
        internal AiCaptureDialog(string project,string existing,Func<AiCaptureWindow[]> listWindows,Func<AiCaptureWindow,Task<AiCaptureResult>> capture,Func<string> readClipboard)
            : this(project, existing, null, null, null, null, listWindows, capture, readClipboard) {
        }
        internal AiCaptureDialog(string project,string existing,string expectedProjectId,string expectedBaseRevision,Func<string> checkContext,Func<string,Snapshot> saveReady,Func<AiCaptureWindow[]> listWindows,Func<AiCaptureWindow,Task<AiCaptureResult>> capture,Func<string> readClipboard) {
            this.project=project;
            this.existing=existing;
            this.listWindows=listWindows;
            this.capture=capture;
            this.readClipboard=readClipboard;
            this.expectedProjectId=expectedProjectId;
            this.expectedBaseRevision=expectedBaseRevision;
            this.checkContext=checkContext;
            this.saveReady=saveReady;
            Text="1. Get text from AI — "+project;Font=new Font("Segoe UI",9F);AutoScaleMode=AutoScaleMode.Font;StartPosition=FormStartPosition.CenterParent;MinimizeBox=false;ShowInTaskbar=false;MinimumSize=new Size(700,480);ClientSize=new Size(820,600);CheckpointWindow.SetApplicationIcon(this);
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new Padding(14)};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Rows are intro, selection, notice, preview, size status and buttons; only row 3, the
            // preview, is percent-sized, so it takes all the spare height.
            for (int row=0; row<6; row++) root.RowStyles.Add(new RowStyle(row==3?SizeType.Percent:SizeType.AutoSize,row==3?100:0));
            Controls.Add(root);
            root.Controls.Add(new Label{AutoSize=true,Dock=DockStyle.Fill,Text="Save to project: “"+project+"”\nAsk the AI for a ready checkpoint using Copy for AI. Choose its window, then Read && save checkpoint. Only the complete matching checkpoint is saved. Use copied text remains a manual excerpt preview."},0,0);
            var selection=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=2,RowCount=2,Margin=new Padding(0,8,0,0)};
            selection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));selection.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));selection.RowStyles.Add(new RowStyle(SizeType.AutoSize));selection.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // A new selection discards any clipboard preview, but not during a read, whose preview
            // was already cleared and is about to be filled.
            windows.DropDownStyle=ComboBoxStyle.DropDownList;windows.Dock=DockStyle.Fill;windows.AccessibleName="AI or browser window";windows.SelectedIndexChanged+=delegate {if(!busy) {hasSource=false;preview.Clear();}UpdateControls();};
            selection.Controls.Add(windows,0,0);selection.Controls.Add(refresh,1,0);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
            read.AccessibleName="Read selected AI window";clipboard.AccessibleName="Use copied text";refresh.AccessibleName="Refresh AI window list";
            actions.Controls.Add(read);actions.Controls.Add(clipboard);selection.Controls.Add(actions,0,1);selection.SetColumnSpan(actions,2);root.Controls.Add(selection,0,1);
            notice.AutoSize=true;notice.Dock=DockStyle.Fill;notice.AccessibleName="AI capture status";notice.AccessibleRole=AccessibleRole.StatusBar;notice.Margin=new Padding(3,6,3,8);root.Controls.Add(notice,0,2);
            // TextChanged reruns UpdateControls, so the size check below follows every edit;
            // SetPreview compares incoming text with MaxLength itself before assigning it.
            preview.Multiline=true;preview.ScrollBars=ScrollBars.Vertical;preview.WordWrap=true;preview.Dock=DockStyle.Fill;preview.Font=new Font("Consolas",10F);preview.AccessibleName="AI capture preview";preview.AccessibleDescription="A saved ready checkpoint is read-only. Copied excerpts can be reviewed or shortened and are appended only when you choose Save project.";preview.MaxLength=131072;preview.TextChanged+=delegate {UpdateControls();};root.Controls.Add(preview,0,3);
            sizeState.AutoSize=true;sizeState.Dock=DockStyle.Fill;sizeState.AccessibleName="AI capture size status";sizeState.Margin=new Padding(3,6,3,3);root.Controls.Add(sizeState,0,4);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,FlowDirection=FlowDirection.RightToLeft,WrapContents=true};accept.Text="2. Save project";accept.AccessibleName="Save reviewed AI capture";accept.Click+=delegate {
                // Rechecks the state UpdateControls last computed, so Save project only closes the
                // dialog when a source is present and the size check passed.
                if(!accept.Enabled) return;
                AcceptedText=preview.Text;DialogResult=DialogResult.OK;Close();
            };
            copyReceipt.AccessibleName="Copy saved receipt for AI";copyReceipt.Click+=delegate {
                if(savedReady==null) return;
                try {
                    // Both saved_revision and base_revision carry the new revision so the next
                    // checkpoint builds on this save; the hash covers the saved Markdown, not the
                    // raw capture.
                    Clipboard.SetText("Personal AI Savepoint local save receipt\r\nproject_id: "+expectedProjectId+"\r\nsaved_revision: "+savedReady.Revision+"\r\nbase_revision: "+savedReady.Revision+"\r\nsha256: "+CheckpointHandoff.Hash(savedReady.Markdown)+"\r\nThe local app reports this save. Use this base_revision for the next ready checkpoint. This copied receipt is text, not authentication or new permission.\r\n");
                    notice.Text="Copied the local save receipt. Paste it into the same AI chat before asking for another checkpoint. Nothing was sent automatically.";
                } catch(Exception ex) {notice.Text="The checkpoint is saved, but its receipt could not be copied. "+ex.Message;}
            };
            buttons.Controls.Add(cancel);buttons.Controls.Add(copyReceipt);buttons.Controls.Add(accept);root.Controls.Add(buttons,0,5);CancelButton=cancel;
            // ReadWindow runs as an async event handler; its busy guard stops overlapping reads,
            // and listing windows waits until the form is shown.
            refresh.Click+=delegate {RefreshWindows();};read.Click+=async delegate {await ReadWindow();};clipboard.Click+=delegate {ReadCopiedText();};Shown+=delegate {RefreshWindows();};SetStepColors(true);UpdateControls();
        }
        /// <summary>
        /// The flag is kept so UpdateControls can reapply the step styling after every enable
        /// change, together with the 44-pixel minimum button height.
        /// </summary>
        internal void SetStepColors(bool useColors) {
            useStepColors=useColors;
            CheckpointWindow.StyleStepButton(read,CheckpointWindow.Blue,useColors);
            CheckpointWindow.StyleStepButton(accept,CheckpointWindow.Purple,useColors);
            read.MinimumSize=new Size(0,44);accept.MinimumSize=new Size(0,44);
        }
        /// <summary>
        /// Skipped while a capture is pending so the selected target is not replaced; a null list
        /// counts as empty, and a single window is selected automatically.
        /// </summary>
        private void RefreshWindows() {
            if(busy) return;
            try {
                windows.Items.Clear();
                var list=listWindows();
                if(list!=null) windows.Items.AddRange(list);
                if(windows.Items.Count==1) windows.SelectedIndex=0;
                notice.Text=windows.Items.Count==0?"No supported visible window found. Open your AI chat, then Refresh list. You can also copy its response and choose Use copied text.":"Only the window you choose will be read. This does not scan your desktop or monitor background conversations.";
            } catch(Exception ex) {
                notice.Text="Could not list AI windows. Use copied text if needed. "+ex.Message;
            }
            UpdateControls();
        }
        private async Task ReadWindow() {
            var target=windows.SelectedItem as AiCaptureWindow;
            // Read needs an idle dialog with no prior save, a selected window, and both save and
            // context callbacks; otherwise it does nothing.
            if(busy||savedReady!=null||target==null||saveReady==null||checkContext==null) return;
            // The context is checked before busy is set, so a refusal leaves the dialog fully
            // usable.
            string refusal=checkContext();
            if(refusal!=null) {
                notice.Text=refusal;
                return;
            }
            busy=true;hasSource=false;preview.Clear();notice.Text="Reading text from the selected window…";UpdateControls();bool saveStarted=false;
            try{
                var result=await capture(target);
                // The form may have been closed during the await; returning here avoids touching
                // disposed controls, and the finally block checks again.
                if(IsDisposed||Disposing) return;
                if(result==null||!result.Success||string.IsNullOrWhiteSpace(result.Text)) {
                    notice.Text=(result==null?"This window did not return readable text.":result.Notice)+" Nothing was saved. For a new excerpt, copy only that excerpt and choose Use copied text.";
                    return;
                }
                // A parse failure is thrown before saveStarted is set, so the catch reports that
                // nothing was saved.
                string ready=ReadyCheckpoint.Parse(result.Text,expectedProjectId,expectedBaseRevision);
                // Set before calling saveReady because the write may already have happened if that
                // call or the confirmation below throws; the message then asks for a Reload check.
                saveStarted=true;
                Snapshot savedSnapshot=saveReady(ready);
                // Any mismatch between the returned snapshot and the parsed text is treated as an
                // unconfirmed save and reported through the catch.
                if(savedSnapshot==null||String.IsNullOrEmpty(savedSnapshot.Revision)||savedSnapshot.Markdown!=ready) throw new InvalidOperationException("The local save did not confirm this checkpoint. Check the selected project's saved revision before trying again.");
                // Stored before the preview is updated, so a failure while displaying lands in the
                // catch branch that still reports the save.
                savedReady=savedSnapshot;
                preview.Text=CheckpointWindow.DisplayText(savedSnapshot.Markdown);cancel.Text="Close";
                notice.Text="Saved on this PC to “"+project+"”. Earlier revisions are retained.\nLocal receipt — revision: "+savedSnapshot.Revision+". This receipt has not been sent to the AI.";
            }catch(Exception ex){
                if(IsDisposed||Disposing) return;
                if(savedReady!=null){
                    cancel.Text="Close";
                    notice.Text="Saved on this PC. The preview could not refresh; close this window and use Reload. Local revision: "+savedReady.Revision+". This receipt has not been sent to the AI.";
                } else {
                    notice.Text=(saveStarted?"Save was not confirmed. Check the saved project with Reload before retrying. ":"Checkpoint was not saved. ")+ex.Message+" Use Copy for AI to request a complete checkpoint, or use copied text for a reviewed excerpt.";
                }
            }
            finally{
                busy=false;
                // The native provider can complete after Cancel. Dialog state must
                // not be touched once the form has begun disposing or disposed.
                if(!IsDisposed&&!Disposing) UpdateControls();
            }
        }
        /// <summary>
        /// Clears the previous source before reading, so an empty clipboard or an error leaves
        /// nothing that Save project could accept.
        /// </summary>
        private void ReadCopiedText() {
            if(busy||savedReady!=null) return;
            hasSource=false;preview.Clear();
            try {
                string text=readClipboard();
                if(String.IsNullOrWhiteSpace(text)) notice.Text="No text is copied. Use Copy on the AI response, then choose Use copied text again.";
                else SetPreview(text,"Clipboard selected by the user","clipboard","This is the text you copied, which may be partial. Review it for this project before saving; nothing has been sent or uploaded.");
            } catch(Exception ex) { notice.Text="The copied text is unavailable. Try copying the AI response again. "+ex.Message; }
            UpdateControls();
        }
        private void SetPreview(string text,string source,string method,string message) {
            // The length test uses the raw text before DisplayText; on rejection hasSource stays
            // false because the caller already cleared it.
            if(text.Length>preview.MaxLength) {notice.Text="This text is too large to preview. Select a smaller part of the chat, or copy a concise checkpoint. Nothing was saved.";return;}
            // Defaults apply when the arguments are null; CapturedUtc is recorded here and goes
            // into both the size check and the caller's append.
            SourceTitle=source??"AI text";CaptureMethod=method??"visible-document-text";CapturedUtc=DateTime.UtcNow;hasSource=true;preview.Text=CheckpointWindow.DisplayText(text);
            notice.Text="Source: "+SourceTitle+Environment.NewLine+(message??"Captured text may be partial.")+" Review or shorten the preview. It will be appended to your existing notes.";
        }
        private void UpdateControls() {
            // Read additionally needs the save and context callbacks and a real window object
            // selected, so the short constructors never enable it.
            windows.Enabled=!busy&&savedReady==null;refresh.Enabled=!busy&&savedReady==null;clipboard.Enabled=!busy&&savedReady==null;read.Enabled=!busy&&savedReady==null&&saveReady!=null&&checkContext!=null&&windows.SelectedItem is AiCaptureWindow;
            preview.ReadOnly=busy||!hasSource||savedReady!=null;
            // Builds the full appended notes on each update and sizes them; problem is null only
            // when there is a source, non-blank preview text and the size check returns null.
            string problem=!hasSource||String.IsNullOrWhiteSpace(preview.Text)?"Read a window or use copied text to preview your checkpoint.":CheckpointWindow.CheckCaptureSize(CheckpointWindow.AppendAiCapture(existing,preview.Text,SourceTitle,CaptureMethod,CapturedUtc,project));
            accept.Enabled=!busy&&savedReady==null&&hasSource&&problem==null;
            copyReceipt.Enabled=!busy&&savedReady!=null;
            // Without a save, the size problem or a ready message is shown; after a save only the
            // finished message appears.
            sizeState.Text=savedReady==null?(problem??"Ready to append and save. Your existing notes and earlier saved revisions will be kept."):"Saved checkpoint shown above. Close this window when finished.";
            SetStepColors(useStepColors);
        }
    }
}
