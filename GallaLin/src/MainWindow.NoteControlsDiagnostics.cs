/*
 * Runs a scripted self-check of the note editor's Markdown source and preview modes against the
 * live main window, throwing on the first failed condition and returning how many checks passed.
 * It loads a fixed sample note, switches modes, and inspects code frames, copy buttons,
 * typography, spacing and window geometry. Screenshots and JSON or JSONL records are written into
 * the output folder as it goes. When clipboard testing is on, it snapshots the clipboard first and
 * restores it afterwards. Unless styleOnly is set, it then drives the real cursor onto scrollbar
 * thumbs and opens context menus, and restores cursor, topmost state and the sample note in a
 * finally block. Settle pumps the dispatcher between steps so each read sees finished layout.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace GallaLin {
    public partial class MainWindow {
        /// <summary>
        /// Files are created directly in output, so that folder must already exist. The JSON result
        /// files are only written on paths where no assertion threw, so their literal passed=true
        /// is never written for a failed run.
        /// </summary>
        int RunNoteControlsDiagnostics(string output, bool styleOnly = false, bool testClipboard = true){
            // Assert does not collect failures: a false condition throws an Exception whose
            // message is the check name. The run stops there, and checks holds only the names that
            // passed before it.
            var checks=new List<string>();void Assert(bool pass,string name){if(!pass)throw new Exception(name);checks.Add(name);}
            // Saves the whole window, drawn over white so transparent areas do not come out black.
            void Capture(string folder,string name){UpdateLayout();var shot=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);var visual=new DrawingVisual();using(var dc=visual.RenderOpen()){dc.DrawRectangle(Brushes.White,null,new Rect(0,0,ActualWidth,ActualHeight));dc.DrawRectangle(new VisualBrush(this),null,new Rect(0,0,ActualWidth,ActualHeight));}shot.Render(visual);var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(shot));using var stream=File.Create(Path.Combine(folder,name+".png"));png.Save(stream);}
            // Clicks a code copy button and reads the clipboard natively (13 is CF_UNICODETEXT): true only when it holds
            // exactly the button's fragment and the button shows its check icon. The clipboard is opened for at most ten tries.
            bool CopyCodeButton(Button button){button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));Settle();
                // The assignment inside the loop condition records whether the open succeeded. A
                // failed open is retried after a 15 ms settle, up to ten tries in all. If every
                // try fails, the method returns false without reading anything.
                var opened=false;for(int attempt=0;attempt<10&&!(opened=OpenCodeClipboard(IntPtr.Zero));attempt++)Settle(15);if(!opened)return false;string? copied=null;
                // A zero data handle makes text zero too, so copied stays null and the later
                // comparison fails. Unlock runs only after a successful lock, and the clipboard is
                // closed in every case once it was opened.
                try{IntPtr handle=GetCodeClipboard(13),text=handle==IntPtr.Zero?IntPtr.Zero:LockCodeClipboard(handle);if(text!=IntPtr.Zero)try{copied=Marshal.PtrToStringUni(text);}finally{UnlockCodeClipboard(handle);}}finally{CloseCodeClipboard();}
                // The button's Tag holds the exact fragment it should copy. Its Content must be an
                // Icon, because the cast throws otherwise.
                return copied==(string)button.Tag&&((Icon)button.Content).Kind=="check";}
            // Starts from a fresh note in Markdown source mode with no category selected, so the
            // checks run on a known note.
            SwitchSection(true);SelectCategory(null);ShowMarkdownSource();NewNote();
            // A fixed size and position make geometry and screenshots comparable between runs.
            // Setting Topmost briefly and then clearing it brings the window to the front without
            // keeping it above other windows.
            Width=1100;Height=740;Left=40;Top=40;Topmost=true;Activate();Settle();Topmost=false;
            NoteTitle.Text="Настройка сервера";
            // The sample has two inline snippets on consecutive lines, one fenced block of two
            // lines, two H2 headings and a URL containing an underscore. Later index-based checks
            // depend on this exact shape.
            NoteText.Text="## Логи\r\n\r\n`sudo tail -20 /var/log/nginx/error.log`\r\n`sudo tail -20 /var/log/nginx/access.log`\r\n\r\nПерезагрузить конфигурацию без остановки сервера:\r\n\r\n```sh\r\nsudo nginx -t\r\nsudo systemctl reload nginx\r\n```\r\n\r\n## Документация\r\n\r\nhttps://example.com/path?a_b=1";
            Settle();
            // This snapshot is compared with one taken after returning to editor mode, to prove
            // the mode switch resized nothing.
            var beforeMode=(Width,Height,Left,Top,NoteBodyFrame.ActualWidth,NoteBodyFrame.ActualHeight);
            // The Click routed event is raised directly, which runs the button's handlers without
            // real mouse input.
            PreviewMarkdownButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));Settle();
            Assert(NotePreviewHost.IsVisible&&NotePreview.IsReadOnly&&NoteFormatBar.Visibility==Visibility.Collapsed,"explicit Preview mode is read only and hides formatting");
            Assert(AutomationProperties.GetName(SourceMarkdownButton)=="Редактор"&&AutomationProperties.GetName(PreviewMarkdownButton)=="Просмотр","two clear mode buttons without redundant edit action");
            // The checks below treat the buttons as ordered: indexes 0 and 1 belong to the inline
            // snippets and index 2 to the fenced block.
            Assert(NotePreview.CodeCopyButtons.Count==3,"two inline snippets and one multiline block each have their own copy button");
            Assert((string)NotePreview.CodeCopyButtons[2].Tag=="sudo nginx -t\r\nsudo systemctl reload nginx","one fenced copy includes all lines with exact indentation");
            // Render is called with false to match what the preview shows, and the source text
            // must still equal the original sample character for character.
            Assert(NotePreview.Text==NoteFormatting.Render(NoteText.Text,false).Text&&NoteText.Text=="## Логи\r\n\r\n`sudo tail -20 /var/log/nginx/error.log`\r\n`sudo tail -20 /var/log/nginx/access.log`\r\n\r\nПерезагрузить конфигурацию без остановки сервера:\r\n\r\n```sh\r\nsudo nginx -t\r\nsudo systemctl reload nginx\r\n```\r\n\r\n## Документация\r\n\r\nhttps://example.com/path?a_b=1","copy UI does not change rendered text or Markdown source");
            if(testClipboard){
                // Each clipboard format is copied into a separate DataObject, and streams, bitmaps
                // and arrays are duplicated, so the backup holds its own data rather than objects
                // tied to the current clipboard content. Formats whose data comes back null are
                // skipped.
                IDataObject? original=Clipboard.GetDataObject();var backup=new DataObject();
                if(original!=null)foreach(string format in original.GetFormats(false)){object? data=original.GetData(format,false);
                    if(data is MemoryStream stream)data=new MemoryStream(stream.ToArray());
                    else if(data is BitmapSource bitmap){var frozen=bitmap.Clone();frozen.Freeze();data=frozen;}
                    else if(data is byte[] bytes)data=bytes.Clone();
                    else if(data is string[] strings)data=strings.Clone();
                    if(data!=null)backup.SetData(format,data,false);}
                // The finally block restores the backup even if an assertion throws. SetDataObject
                // is retried on COMException every 150 ms. The when filter stops catching at the
                // tenth attempt, so a tenth failure propagates.
                try{var fencedCopy=NotePreview.CodeCopyButtons[2];
                    Assert(fencedCopy.IsEnabled&&NotePreview.IsDocumentEnabled,"read-only preview allows embedded copy controls");
                    Assert(CopyCodeButton(fencedCopy),"WPF code copy writes exact fragment and shows success check");
                    // Waiting 2100 ms, just past two seconds, gives the icon's revert time to pass
                    // before the icon is read again.
                    Settle(2100);
                    Assert(((Icon)fencedCopy.Content).Kind=="copy","copy icon returns after two seconds");}
                finally{for(int attempt=0;;attempt++){try{Clipboard.SetDataObject(backup,true);break;}catch(COMException) when(attempt<9){Settle(150);}}}
            }
            // TranslatePoint of the origin gives the mode segment's offset inside the bar. X must
            // be 9 within one pixel, and the bar must be exactly 48 high.
            Point modeSwitch=NoteModeSegment.TranslatePoint(new Point(),NoteModeBar);
            Assert(Math.Abs(modeSwitch.X-9)<1&&NoteModeBar.ActualHeight==48,"mode switch is on the left with even spacing and 48px toolbar");
            Assert(Descendants<Icon>(SourceMarkdownButton).Any(i=>i.Kind=="edit")&&Descendants<Icon>(PreviewMarkdownButton).Any(i=>i.Kind=="eye"),"both modes include approved vector icons");
            // The selected mode is marked by the Tag "active", and its Foreground must be the very
            // Ink resource instance, not an equal brush.
            Assert(PreviewMarkdownButton.Tag as string=="active"&&ReferenceEquals(PreviewMarkdownButton.Foreground,FindResource("Ink")),"selected mode uses neutral text and custom active style");
            Assert(NotePreview.CodeBlockFrames.Count==1&&NotePreview.CodeBlockFrames[0].CornerRadius.TopLeft==5&&NotePreview.CodeBlockFrames[0].Padding.Left==12,"fenced code uses full-width padded rounded frame matching mockup");
            Assert(((RichTextBox)NotePreview.CodeBlockFrames[0].Child).IsReadOnly,"framed code stays selectable and read only");
            Assert(NotePreview.InlineCodeFrames.Count==2&&NotePreview.InlineCodeFrames.All(f=>f.CornerRadius.TopLeft==5&&f.BorderThickness.Left==1&&f.Padding.Left==6),"inline snippets use matching rounded frame and compact padding");
            if(testClipboard)foreach(var inlineCopy in NotePreview.CodeCopyButtons.Take(2))Assert(CopyCodeButton(inlineCopy),"rounded inline code copies only its exact content");
            // Collects heading runs by their exact text from the preview's top-level paragraphs.
            // Runs inside code frames are not in these paragraphs.
            Run[] paths=NotePreview.Document.Blocks.OfType<Paragraph>().SelectMany(p=>p.Inlines.OfType<Run>()).Where(r=>r.Text is "Логи" or "Документация").ToArray();
            // Typography expected throughout: the note font at 15 px with a 24 px line height, set
            // on both the control and its document.
            Assert(NotePreview.FontFamily.Source==UiTheme.NoteFont.Source&&NotePreview.Document.FontFamily.Source==UiTheme.NoteFont.Source&&NotePreview.FontSize==15&&NotePreview.Document.FontSize==15,"preview body uses Source Code Pro at 15px");
            Assert(paths.Length==2&&paths.All(r=>r.FontSize==22&&r.FontWeight==FontWeights.SemiBold&&r.FontStyle==FontStyles.Normal),"H2 headings use softer 22px Semibold without artificial italics");
            Assert(NotePreview.Document.LineHeight==24&&NoteText.Document.LineHeight==24&&NoteText.FontFamily.Source==UiTheme.NoteFont.Source&&NoteText.FontSize==15,"body and source use shared typography roles");
            Assert(((RichTextBox)NotePreview.CodeBlockFrames[0].Child).Document.LineHeight==24&&NotePreview.InlineCodeFrames.All(f=>((TextBox)f.Child).FontSize==15&&((TextBox)f.Child).FontFamily.Source==UiTheme.NoteFont.Source),"code uses Source Code Pro 15 and common line spacing");
            string typographyPath=Path.Combine(output,"typography-results.json");
            var preview=new{family=NotePreview.FontFamily.Source,size=NotePreview.FontSize,lineHeight=NotePreview.Document.LineHeight};
            // The requirement block repeats the expected values (15 and 24) beside the measured
            // ones, so the file can be read on its own. Heading data comes from the first heading
            // run.
            File.WriteAllText(typographyPath,JsonSerializer.Serialize(new{passed=true,preview,heading=new{family=paths[0].FontFamily.Source,size=paths[0].FontSize,weight=paths[0].FontWeight.ToOpenTypeWeight()},source=new{family=NoteText.FontFamily.Source,size=NoteText.FontSize,lineHeight=NoteText.Document.LineHeight},requirement=new{family=UiTheme.NoteFont.Source,size=15.0,lineHeight=24.0}},new JsonSerializerOptions{WriteIndented=true}));
            // A blank Markdown line must become an empty paragraph that still keeps the 24 px line
            // height, rather than collapsing.
            Assert(NotePreview.Document.Blocks.OfType<Paragraph>().Any(p=>p.Inlines.Count==0&&p.LineHeight==24),"Markdown preview preserves blank lines as full-height paragraphs");
            Assert(NotePreview.Document.Blocks.OfType<Paragraph>().Where(p=>p.Inlines.OfType<Run>().Any(r=>r.FontSize==22)).All(p=>p.Margin.Bottom==12),"headings use consistent twelve pixel trailing spacing");
            // The second inline frame must start at least 3 px below the first one's bottom. For
            // example, a first frame at Y=100 with height 24 requires the second at Y=127 or
            // lower.
            var spans=NotePreview.InlineCodeFrames;Point firstInline=spans[0].TranslatePoint(new Point(),NotePreview),secondInline=spans[1].TranslatePoint(new Point(),NotePreview);
            Assert(secondInline.Y>=firstInline.Y+spans[0].ActualHeight+3,"inline code frames have a clear gap and never overlap");
            // The inline and fenced frames must start at the same X in preview coordinates, within
            // one pixel.
            double inlineLeft=firstInline.X,blockLeft=NotePreview.CodeBlockFrames[0].TranslatePoint(new Point(),NotePreview).X;
            Assert(Math.Abs(inlineLeft-blockLeft)<1,"single-line and multiline code share one left edge");
            // Each of the two inline copy buttons is paired by index with inline frame 0 or 1.
            // Their vertical centres, both measured in preview coordinates, must match within one
            // pixel.
            for(int i=0;i<2;i++){var copy=NotePreview.CodeCopyButtons[i];var frame=spans[i];
                double copyCenter=copy.TranslatePoint(new Point(0,copy.ActualHeight/2),NotePreview).Y,
                    frameCenter=frame.TranslatePoint(new Point(0,frame.ActualHeight/2),NotePreview).Y;
                Assert(Math.Abs(copyCenter-frameCenter)<1,"copy icon is centered vertically on its code frame");}
            Capture(output,"notes-preview-162");
            // An inline snippet that spans a line break with leading spaces must stay one frame
            // with one copy button. It is loaded into a standalone NoteEditor that is not in the
            // window.
            var inlinePreview=NoteFormatting.Render("`sudo systemctl start --no-block\r\n  example.service`",false);
            var inlineCandidate=new NoteEditor{IsReadOnly=true};inlineCandidate.LoadStyled(inlinePreview.Text,inlinePreview.Styles);
            Assert(inlineCandidate.Text=="sudo systemctl start --no-block\r\n  example.service"&&inlineCandidate.InlineCodeFrames.Count==1&&((TextBox)inlineCandidate.InlineCodeFrames[0].Child).Text==inlineCandidate.Text&&inlineCandidate.CodeCopyButtons.Count==1,"inline code keeps its formatting, line break, indentation and single copy action across lines");
            // The expected text shows that Render turns bare \n into \r\n. The bold span must
            // start at 0 and cover both lines with the separator: 6 + 2 + 6 = 14 characters. It
            // must not reach into the heading after the blank line.
            var heading=NoteFormatting.Render("**первая\nвторая**\n\n## Заголовок",false);
            Assert(heading.Text=="первая\r\nвторая\r\n\r\nЗаголовок"&&heading.Styles.Any(span=>span.Bold&&span.Start==0&&span.Length=="первая\r\nвторая".Length)&&heading.Styles.Any(span=>span.Heading==2),"emphasis spans a newline without absorbing later blocks");
            // The cases cover fences with only code, tabs and inner blank lines, blank edges, an
            // empty fence, code nested in bold, italic and a heading, a URL with an underscore
            // inside code, leading and trailing blank lines, and two adjacent fences.
            string[] codePreservationCases={"```\nonly code\n```","before\n\n```\n\tfirst\n\nlast\n```\n\nafter","```\n\nblank edges\n\n```","```\n```","Before `one` and `two` after","**`rsync -av --ignore-existing`**","*`sudo nginx -t`*","## `code in a heading`","`https://example.com/inside_code`","\n\n## Heading\n\n\ntext\n\n","before\n\n```\nfirst\n```\n\n```\nsecond\n```\n\nafter"};
            foreach(string markdown in codePreservationCases){var rendered=NoteFormatting.Render(markdown,false);var framed=new NoteEditor();framed.LoadStyled(rendered.Text,rendered.Styles);
                // Both texts are JSON-serialized in the failure message so that line breaks and
                // tabs appear as escapes.
                Assert(framed.Text==rendered.Text,"framed code preserves rendered text including boundary and empty lines: expected="+JsonSerializer.Serialize(rendered.Text)+", actual="+JsonSerializer.Serialize(framed.Text));
                foreach(var inlineFrame in framed.InlineCodeFrames){var inline=(TextBox)inlineFrame.Child;
                Assert(inline.FontFamily.Source==UiTheme.NoteFont.Source&&inline.FontSize==15&&inline.FontWeight==FontWeights.Normal&&inline.FontStyle==FontStyles.Normal,"inline code is always regular monospace, including bold/italic/heading parents");}
                foreach(var lineFrame in framed.CodeBlockFrames){var code=(RichTextBox)lineFrame.Child;
                Assert(code.FontFamily.Source==UiTheme.NoteFont.Source&&code.FontWeight==FontWeights.Normal&&code.FontStyle==FontStyles.Normal&&code.Document.FontWeight==FontWeights.Normal&&code.Document.FontSize==15,"fenced code is always regular monospace");}}
            // A single 180-character line is wider than the preview. NoWrap is set before loading
            // so any wrapping could only come from the code frame itself.
            var codePreview=NoteFormatting.Render("```\n"+new string('W',180)+"\n```",false);
            NotePreview.TextWrapping=TextWrapping.NoWrap;NotePreview.LoadStyled(codePreview.Text,codePreview.Styles);Settle();
            var codeView=(RichTextBox)NotePreview.CodeBlockFrames[0].Child;
            Paragraph codeParagraph=(Paragraph)codeView.Document.Blocks.FirstBlock;
            var codeRun=(Run)codeParagraph.Inlines.FirstInline;
            // The start of the visual line at the first character must equal the start at offset
            // 179, the last W, so all 180 characters sit on one line. The outer scroll viewer must
            // also report scrollable width.
            Assert(FindScroll(NotePreview).ScrollableWidth>0&&codeRun.ContentStart.GetLineStartPosition(0)!.CompareTo(codeRun.ContentStart.GetPositionAtOffset(179)!.GetLineStartPosition(0))==0,"long code scrolls with outer editor without unwanted wrapping");
            Assert(codeView.HorizontalScrollBarVisibility==ScrollBarVisibility.Disabled&&codeView.VerticalScrollBarVisibility==ScrollBarVisibility.Disabled,"code frame introduces no nested scrollbars");
            var inlinePreviewWide=NoteFormatting.Render("`"+new string('W',180)+"`",false);
            NotePreview.LoadStyled(inlinePreviewWide.Text,inlinePreviewWide.Styles);Settle();
            // The inline frame must be wider than the preview itself, which shows it was not
            // clipped to the viewport.
            Assert(FindScroll(NotePreview).ScrollableWidth>0&&NotePreview.InlineCodeFrames.Single().ActualWidth>NotePreview.ActualWidth,"long inline fragment scrolls horizontally without clipping or nested bars");
            // Restores wrapping and rebuilds the preview from the sample note, replacing the wide
            // test content before the next capture.
            NotePreview.TextWrapping=TextWrapping.Wrap;
            UpdateMarkdownPreview();Settle();
            // The discarded index read throws if the sample preview has no code block frame,
            // before the capture is taken. Only the note body frame is rendered, over white as in
            // Capture.
            _=NotePreview.CodeBlockFrames[0];var codeBlockBitmap=new RenderTargetBitmap((int)NoteBodyFrame.ActualWidth,(int)NoteBodyFrame.ActualHeight,96,96,PixelFormats.Pbgra32);
            DrawingVisual codeBlockVisual=new DrawingVisual();using(var dc=codeBlockVisual.RenderOpen()){dc.DrawRectangle(Brushes.White,null,new Rect(0,0,NoteBodyFrame.ActualWidth,NoteBodyFrame.ActualHeight));dc.DrawRectangle(new VisualBrush(NoteBodyFrame),null,new Rect(0,0,NoteBodyFrame.ActualWidth,NoteBodyFrame.ActualHeight));}codeBlockBitmap.Render(codeBlockVisual);
            var codeEncoder=new PngBitmapEncoder();codeEncoder.Frames.Add(BitmapFrame.Create(codeBlockBitmap));using(var codeStream=File.Create(Path.Combine(output,"code-block-detail.png")))codeEncoder.Save(codeStream);
            // Editor must retain exact source, including markers omitted from preview
            SourceMarkdownButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));Settle();
            Assert(NoteText.IsVisible&&FormatControls.IsVisible&&NoteText.Text=="## Логи\r\n\r\n`sudo tail -20 /var/log/nginx/error.log`\r\n`sudo tail -20 /var/log/nginx/access.log`\r\n\r\nПерезагрузить конфигурацию без остановки сервера:\r\n\r\n```sh\r\nsudo nginx -t\r\nsudo systemctl reload nginx\r\n```\r\n\r\n## Документация\r\n\r\nhttps://example.com/path?a_b=1","Editor mode restores editable unchanged Markdown");
            // The after snapshot has the same six fields as the before snapshot. Both go into
            // mode-geometry.json before the comparison, so a failing run still leaves the numbers
            // behind.
            var afterMode=(Width,Height,Left,Top,NoteBodyFrame.ActualWidth,NoteBodyFrame.ActualHeight);
            File.WriteAllText(Path.Combine(output,"mode-geometry.json"),JsonSerializer.Serialize(new{before=new[]{beforeMode.Width,beforeMode.Height,beforeMode.Left,beforeMode.Top,beforeMode.ActualWidth,beforeMode.ActualHeight},after=new[]{afterMode.Width,afterMode.Height,afterMode.Left,afterMode.Top,afterMode.ActualWidth,afterMode.ActualHeight}}));
            Assert(beforeMode.Width==afterMode.Width&&beforeMode.Height==afterMode.Height&&beforeMode.Left==afterMode.Left&&beforeMode.Top==afterMode.Top&&beforeMode.ActualWidth==afterMode.ActualWidth&&beforeMode.ActualHeight==afterMode.ActualHeight,"mode switch preserves editor and window geometry");
            Capture(output,"notes-editor-162");
            // With styleOnly the run saves, writes its results and returns here. It never moves
            // the cursor or changes Topmost, so the restoring finally block below is not needed.
            if(styleOnly){SaveCurrentNote();File.WriteAllText(Path.Combine(output,"note-controls-results.json"),JsonSerializer.Serialize(new{passed=true,checks},new JsonSerializerOptions{WriteIndented=true}));return checks.Count;}
            // Sixty lines of 180 characters overflow the viewport in both directions, so both
            // scrollbars should appear in each mode.
            NoteText.Text=string.Join("\r\n",Enumerable.Repeat(new string('W',180),60));
            // Wrapping is turned off so the long lines force a horizontal bar. The autosave timer
            // is stopped for the rest of the run.
            WrapNote.IsChecked=false;ApplyNoteWrapping();Settle();SaveCurrentNote();autosave.Stop();
            // Focus is cleared and mouse capture is released so hover tracking follows the real
            // pointer. The pointer state is logged before that release.
            Keyboard.ClearFocus();File.WriteAllText(Path.Combine(output,"pointer-environment.json"),JsonSerializer.Serialize(new{isActive=IsActive,isEnabled=IsEnabled,isVisible=IsVisible,mouseCaptured=Mouse.Captured?.GetType().FullName,directlyOver=Mouse.DirectlyOver?.GetType().FullName,applicationWindowCount=Application.Current.Windows.Count}));Mouse.Capture(null);
            // The cursor position and Topmost value are kept so the finally block can put them
            // back.
            GetCursorPosition(out var originalCursor);
            bool originalTopmost=Topmost;
            Topmost=true;Activate();Settle();
            IntPtr ownerHwnd=new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Native hover-rest can be withheld until this foreground session is
            // confirmed. Attach to the verified foreground input queue temporarily.
            uint foregroundProcess,targetThread=GetWindowThreadProcessId(GetForegroundWindow(),out foregroundProcess),currentThread=GetCurrentThreadId();
            bool attachedThreads=targetThread!=0&&targetThread!=currentThread&&AttachThreadInput(currentThread,targetThread,true);
            try{SetForegroundWindow(ownerHwnd);SetActiveWindow(ownerHwnd);}finally{if(attachedThreads)AttachThreadInput(currentThread,targetThread,false);}
            Settle();
            try{
            // Runs first with the editor, then with the preview. The result of GetCharacterRect at
            // the document end is discarded. Both offsets are reset to 0, so the later
            // offset-above-zero check can show that the drag moved the view.
            foreach(var mode in new[]{false,true}){SetMarkdownMode(mode);Settle();var viewer=mode?NotePreview:NoteText;var viewScroll=FindScroll(viewer);viewer.Document.ContentEnd.GetCharacterRect(System.Windows.Documents.LogicalDirection.Backward);viewScroll.ScrollToHorizontalOffset(0);viewScroll.ScrollToVerticalOffset(0);Settle();
                foreach(Orientation orientation in new[]{Orientation.Vertical,Orientation.Horizontal}){
                    // Clearing and setting Topmost again re-raises the window before each
                    // orientation, since the previous pass may have lost the foreground.
                    Topmost=false;
                    Topmost=true;
                    Activate();
                    Settle();
                    // Re-measures up to eight times, 40 ms apart, until a visible bar of this
                    // orientation exists.
                    for(int settle=0;settle<8&&!Descendants<ScrollBar>(viewScroll).Any(b=>b.Orientation==orientation&&b.IsVisible);settle++){viewScroll.InvalidateMeasure();viewer.InvalidateMeasure();Settle(40);}
                    // The layout is logged before Single, which throws when there is no visible
                    // bar or more than one.
                    File.AppendAllText(Path.Combine(output,"scroll-layout.jsonl"),JsonSerializer.Serialize(new{mode,orientation=orientation.ToString(),viewerVisible=viewer.IsVisible,viewerWidth=viewer.ActualWidth,viewerHeight=viewer.ActualHeight,extentHeight=viewScroll.ExtentHeight,extentWidth=viewScroll.ExtentWidth,viewportHeight=viewScroll.ViewportHeight,viewportWidth=viewScroll.ViewportWidth,lineHeight=viewer.Document.LineHeight,count=viewer.Text.Length,bars=Descendants<ScrollBar>(viewScroll).Select(b=>new{orientation=b.Orientation.ToString(),visible=b.IsVisible,visibility=b.Visibility,width=b.ActualWidth,height=b.ActualHeight})})+Environment.NewLine);
                    var bar=Descendants<ScrollBar>(viewScroll).Single(b=>b.Orientation==orientation&&b.IsVisible);Assert(bar.IsVisible&&bar.Cursor==Cursors.Arrow&&bar.ForceCursor,(mode?"preview ":"editor ")+orientation +" scrollbar forces arrow cursor");
                    // The thumb is taken from the PART_Track element of the bar's template.
                    var thumb=((System.Windows.Controls.Primitives.Track)bar.Template.FindName("PART_Track",bar)!).Thumb;
                    Point thumbCenter=thumb.PointToScreen(new Point(thumb.ActualWidth/2,thumb.ActualHeight/2));
                    var cursor=new CursorInfo{Size=Marshal.SizeOf<CursorInfo>()};
                    // Each attempt first places the cursor 2 px left of and below the thumb centre
                    // and then on it, so a real move reaches the window. Mouse.Synchronize updates
                    // WPF's view of what is under the pointer. If the native window under that
                    // point is not this one, the window is raised again and the attempt repeats.
                    // The loop ends once the thumb reports hover and the cursor equals the one
                    // loaded with id 32512.
                    for(int attempt=0;attempt<8;attempt++){
                        thumbCenter=thumb.PointToScreen(new Point(thumb.ActualWidth/2,thumb.ActualHeight/2));
                        SetCursorPosition((int)thumbCenter.X-2,(int)thumbCenter.Y+2);
                        Settle(15);
                        SetCursorPosition((int)thumbCenter.X,(int)thumbCenter.Y);
                        Settle(30);Mouse.Synchronize();Settle(30);
                        if(WindowAtPoint(new ScreenPoint{X=(int)thumbCenter.X,Y=(int)thumbCenter.Y})!=ownerHwnd){
                            Topmost=false;Topmost=true;SetForegroundWindow(ownerHwnd);SetActiveWindow(ownerHwnd);Settle();continue;
                        }
                        GetCursorInfo(ref cursor);
                        if(thumb.IsMouseOver&&cursor.Cursor==LoadCursor(IntPtr.Zero,32512))break;
                    }
                    // Logs the final attempt's hit details whether or not it succeeded, including
                    // the native window under the point and both cursor handles.
                    File.AppendAllText(Path.Combine(output,"pointer-hits.jsonl"),JsonSerializer.Serialize(new{mode,orientation=orientation.ToString(),x=thumbCenter.X,y=thumbCenter.Y,thumbWidth=thumb.ActualWidth,thumbHeight=thumb.ActualHeight,thumbOver=thumb.IsMouseOver,directlyOver=Mouse.DirectlyOver?.GetType().FullName,hit=InputHitTest(PointFromScreen(thumbCenter))?.GetType().FullName,window=WindowAtPoint(new ScreenPoint{X=(int)thumbCenter.X,Y=(int)thumbCenter.Y}).ToInt64(),owner=ownerHwnd.ToInt64(),cursor=cursor.Cursor.ToInt64(),arrow=LoadCursor(IntPtr.Zero,32512).ToInt64()})+Environment.NewLine);
                    Assert(thumb.IsMouseOver&&cursor.Cursor==LoadCursor(IntPtr.Zero,32512),"native hover has arrow over "+(mode?"preview ":"editor ")+orientation+" (hover="+thumb.IsMouseOver+", cursor="+cursor.Cursor+")");
                    // A synthetic DragDelta of 30 px along the tested axis only, handled as a
                    // thumb drag.
                    thumb.RaiseEvent(new System.Windows.Controls.Primitives.DragDeltaEventArgs(orientation==Orientation.Horizontal?30:0,orientation==Orientation.Vertical?30:0){RoutedEvent=System.Windows.Controls.Primitives.Thumb.DragDeltaEvent});Settle(80);
                    Assert(orientation==Orientation.Horizontal?viewScroll.HorizontalOffset>0:viewScroll.VerticalOffset>0,"WPF thumb drag scrolls "+(mode?"preview ":"editor ")+orientation);
                }
            }
            // Leave the isolated diagnostic in Markdown source mode after preview verification.
            ShowMarkdownSource();NoteText.Text="## Логи\r\n\r\n`sudo tail -20 /var/log/nginx/error.log`\r\n`sudo tail -20 /var/log/nginx/access.log`\r\n\r\nПерезагрузить конфигурацию без остановки сервера:\r\n\r\n```sh\r\nsudo nginx -t\r\nsudo systemctl reload nginx\r\n```\r\n\r\n## Документация\r\n\r\nhttps://example.com/path?a_b=1";
            // Saving and refreshing makes the sample note appear as the selected row in the list.
            SaveCurrentNote();RefreshNotes();Settle();ContextMenu? headerMenu;
            // The pointer target is 40 px into the selected row and at half its height, in screen
            // coordinates.
            var noteRow=(System.Windows.Controls.ListBoxItem)NoteRows.ItemContainerGenerator.ContainerFromItem(NoteRows.SelectedItem);Point rowPoint=noteRow.PointToScreen(new Point(40,noteRow.ActualHeight/2));
            SetCursorPosition((int)rowPoint.X,(int)rowPoint.Y);Settle();
            ScreenPoint? openedAt=null;
            // The class handler records the cursor position when any menu placed at the mouse
            // point opens, so the menu's position can be compared with where the pointer was.
            EventManager.RegisterClassHandler(typeof(ContextMenu),ContextMenu.OpenedEvent,new RoutedEventHandler((sender,_)=>{if(sender is ContextMenu menu&&menu.Placement==System.Windows.Controls.Primitives.PlacementMode.MousePoint){GetCursorPosition(out var openedPoint);openedAt=openedPoint;}}));
            // A synthesized right-button PreviewMouseUp is raised on the row, without real input.
            noteRow.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,System.Windows.Input.MouseButton.Right){RoutedEvent=Mouse.PreviewMouseUpEvent,Source=noteRow});Settle();
            // Open menus are searched across every presentation source, since a context menu is
            // not inside the main window's own visual tree.
            var noteMenus=PresentationSource.CurrentSources.OfType<PresentationSource>().Where(s=>s.RootVisual!=null).SelectMany(s=>Descendants<ContextMenu>(s.RootVisual)).Where(m=>m.IsOpen).ToList();
            Assert(noteMenus.Count==1,"right click on note opens exactly one native WPF context menu");
            var noteMenu=noteMenus.Single();var noteMenuPoint=noteMenu.PointToScreen(new Point());
            // The menu's top-left corner must lie within 8 px horizontally and 12 px vertically of
            // the recorded cursor position.
            Assert(noteMenu.Placement==System.Windows.Controls.Primitives.PlacementMode.MousePoint&&openedAt.HasValue&&Math.Abs(noteMenuPoint.X-openedAt.Value.X)<8&&Math.Abs(noteMenuPoint.Y-openedAt.Value.Y)<12,"native context menu appears directly at pointer instead of header button");
            noteMenu.IsOpen=false;
            // The ellipsis menu from CreateNoteMenu(false) must instead be placed at the bottom of
            // NoteMoreButton.
            headerMenu=CreateNoteMenu(false);headerMenu.IsOpen=true;Settle();Assert(headerMenu.Placement==System.Windows.Controls.Primitives.PlacementMode.Bottom&&ReferenceEquals(headerMenu.PlacementTarget,NoteMoreButton),"ellipsis retains separate button anchoring");headerMenu.IsOpen=false;
            }finally{SetCursorPosition(originalCursor.X,originalCursor.Y);Topmost=originalTopmost;
            // The finally block writes the sample note again, so a run that fails inside the try
            // block does not leave the stress text behind.
            ShowMarkdownSource();NoteText.Text="## Логи\r\n\r\n`sudo tail -20 /var/log/nginx/error.log`\r\n`sudo tail -20 /var/log/nginx/access.log`\r\n\r\nПерезагрузить конфигурацию без остановки сервера:\r\n\r\n```sh\r\nsudo nginx -t\r\nsudo systemctl reload nginx\r\n```\r\n\r\n## Документация\r\n\r\nhttps://example.com/path?a_b=1";
            // Saving here means the note stored at the end is the sample, even when an assertion
            // inside the try threw.
            SaveCurrentNote();}
            // Reached only when every check passed. It overwrites any earlier results file and
            // returns the same count that the file lists.
            File.WriteAllText(Path.Combine(output,"note-controls-results.json"),JsonSerializer.Serialize(new{passed=true,checks},new JsonSerializerOptions{WriteIndented=true}));
            return checks.Count;
        }
        /// <summary>
        /// Runs the dispatcher until the given time has passed and it is idle, so layout, render and
        /// timers due by then have run before the next read.
        /// </summary>
        void Settle(int ms=0){var frame=new System.Windows.Threading.DispatcherFrame();var timer=new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.ApplicationIdle){Interval=TimeSpan.FromMilliseconds(ms)};timer.Tick+=(_,_)=>{timer.Stop();frame.Continue=false;};timer.Start();System.Windows.Threading.Dispatcher.PushFrame(frame);UpdateLayout();}
    }
}
