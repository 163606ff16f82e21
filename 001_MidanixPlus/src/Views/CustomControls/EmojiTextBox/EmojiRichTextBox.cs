/*
 * A WPF RichTextBox that shows emoji as inline image containers while exposing its content as a
 * plain string in which each emoji appears as its code. The Text dependency property and the
 * FlowDocument are kept in step both ways: setting Text rebuilds the document through Insert, and
 * each document edit writes GetContent back into Text, with ignoreChanged breaking the loop
 * between them. Once the control has loaded, copy, paste and Return are intercepted so clipboard
 * text carries emoji codes and Return adds line breaks. While IsAutoConvert is on, typed text
 * between two colons is looked up as an emoji name and replaced by its image.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using Midanix.Plus.Views.CustomControls.EmojiTextBox.EmojiModels;


namespace Midanix.Plus.Views.CustomControls.EmojiTextBox
{
    public class EmojiRichTextBox : RichTextBox
    {

        /// <summary>
        /// String form of the document, with emoji written as their codes; defaults to an empty
        /// string, and assigning it replaces the whole document.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text",
            typeof(string),
            typeof(EmojiRichTextBox),
            new PropertyMetadata(string.Empty, OnTextPropertyChanged));


        /// <summary>
        /// Turns colon-name-colon typing into emoji images; defaults to true, and changes take
        /// effect by subscribing or unsubscribing the PreviewTextInput handler.
        /// </summary>
        public static readonly DependencyProperty IsAutoConvertProperty = DependencyProperty.Register(
            "IsAutoConvert",
            typeof(bool),
            typeof(EmojiRichTextBox),
            new PropertyMetadata(true, OnIsAutoConvertChanged));

        /// <summary>
        /// Setup that needs the document and input events is deferred to the first Loaded.
        /// </summary>
        public EmojiRichTextBox()
        {
            this.Loaded += EmojiRichTextBox_Loaded;
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// WPF calls this only when the effective value changes; writes that come from
        /// UpdateTextProperty are skipped through ignoreChanged, so a document edit does not
        /// rebuild the document it came from.
        /// </summary>
        private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EmojiRichTextBox emojiRichTextBox = d as EmojiRichTextBox;
            if (emojiRichTextBox == null || emojiRichTextBox.ignoreChanged)
            {
                return;
            }

            // Blocks are cleared before inserting, so the new value replaces the old content
            // rather than being added at the caret; a null value leaves the document empty because
            // Insert ignores null.
            emojiRichTextBox.Document.Blocks.Clear();
            emojiRichTextBox.Insert(e.NewValue as string);
        }

        public bool IsAutoConvert
        {
            get { return (bool)GetValue(IsAutoConvertProperty); }
            set { SetValue(IsAutoConvertProperty, value); }
        }

        /// <summary>
        /// Equal old and new values return early so the handler is not added or removed twice for a
        /// no-op change.
        /// </summary>
        private static void OnIsAutoConvertChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            bool oldvalue = (bool)e.OldValue;
            bool newvalue = (bool)e.NewValue;
            if (oldvalue == newvalue)
            {
                return;
            }


            EmojiRichTextBox emojiRichTextBox = d as EmojiRichTextBox;
            if (emojiRichTextBox == null)
            {
                return;
            }

            emojiRichTextBox.RegisterAutoConvertEvent(newvalue);
        }

        private void RegisterAutoConvertEvent(bool isAutoConvert)
        {
            if (isAutoConvert)
            {
                this.PreviewTextInput += EmojiRichTextBox_PreviewTextInput;
            }
            else
            {
                this.PreviewTextInput -= EmojiRichTextBox_PreviewTextInput;
            }
        }
        private void EmojiRichTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on the first Loaded only; a reload would subscribe everything again. Text set
            // before Loaded is put back into the new document.
            this.Loaded -= EmojiRichTextBox_Loaded;
            string text = this.Text;
            this.Document = new FlowDocument();
            this.Insert(text);
            // Handled in preview so Return can be taken over before the control turns it into a
            // new paragraph.
            this.PreviewKeyDown += new KeyEventHandler(EmojiRichTextBox_KeyDown);
            this.RegisterAutoConvertEvent(this.IsAutoConvert);

            // Clipboard transfers are routed through the handlers below so emoji travel as their
            // codes rather than as UI elements.
            DataObject.AddPastingHandler(this, OnPasting);
            DataObject.AddCopyingHandler(this, OnCopying);
        }

        #region override


        /// <summary>
        /// Text is refreshed before the base raises TextChanged, so listeners of that event already
        /// see the new string.
        /// </summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            UpdateTextProperty();
            base.OnTextChanged(e);
        }


        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
        }


        /// <summary>
        /// Handled is set first so the default copy does not also put its own formats on the
        /// clipboard; an empty selection cancels the copy outright, and only UnicodeText built by
        /// GetSelectedContent is placed on the data object.
        /// </summary>
        private void OnCopying(object sender, DataObjectCopyingEventArgs e)
        {
            e.Handled = true;
            if (this.Selection.IsEmpty)
            {
                e.CancelCommand();
                return;
            }
            string content = GetSelectedContent();
            if (content != null)
            {
                e.DataObject.SetData(DataFormats.UnicodeText, content);
            }
        }

        /// <summary>
        /// The default paste is always cancelled; only UnicodeText is taken, so pastes with no text
        /// format insert nothing. The selection is deleted first and the text then goes through
        /// Insert, which turns any emoji codes in it into images.
        /// </summary>
        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            e.Handled = true;
            e.CancelCommand();

            IDataObject dataObject = e.SourceDataObject;

            if (!dataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                return;
            }

            string pasteText = dataObject.GetData(DataFormats.UnicodeText) as string;
            this.RemoveSelection();
            this.Insert(pasteText);
        }
        #endregion

        #region Event
        /// <summary>
        /// readingInput is true between an opening colon and the end of a name; input collects the
        /// characters typed since that colon.
        /// </summary>
        private bool readingInput = false;


        private TextPointer inputStart;

        private string input = "";

        /// <summary>
        /// Keeps the colon-name state in line with keys that PreviewTextInput does not report as
        /// text. Backspace drops the last collected character, and on an empty buffer it ends
        /// reading, since the opening colon itself is being deleted.
        /// </summary>
        private void EmojiRichTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Back)
            {
                if (readingInput)
                {
                    if (input.Length == 0)
                    {
                        readingInput = false;
                        return;
                    }
                    input = input.Substring(0, input.Length - 1);
                    return;
                }
            }
            else if (e.Key == Key.Return)
            {
                // Plain Return is handled here and inserts a LineBreak inline; Shift+Return is
                // left to the control's own handling. Either way a pending name is abandoned.
                if ((e.KeyboardDevice.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
                {
                    e.Handled = true;
                    this.AppendLineBreak();
                }
                readingInput = false;
                this.input = "";
                return;
            }
            else if (e.Key == Key.Space)
            {
                readingInput = false;
                this.input = "";
            }
        }

        /// <summary>
        /// With IsAutoConvert on, a colon starts collecting a name and a second colon ends it. For
        /// input "ab", the closing colon looks up "ab" lowercased; if an emoji is found, e.Handled
        /// stops the closing colon from being typed, otherwise the colon is typed as usual. A space
        /// cancels the pending name.
        /// </summary>
        private void EmojiRichTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (readingInput)
            {
                if (e.Text == ":")
                {
                    readingInput = false;

                    e.Handled = this.ConvertToEmoji(this.input.ToLowerInvariant(), this.CaretPosition);

                    this.input = "";
                    return;
                }
                if (e.Text == " ")
                {
                    readingInput = false;
                    this.input = "";
                    return;
                }
                input += e.Text;
            }
            else
            {
                if (e.Text == ":")
                {
                    readingInput = true;
                    inputStart = this.CaretPosition;
                }
            }
        }
        #endregion

        /// <summary>
        /// InsertLineBreak returns the position after the new break, and selecting that empty range
        /// moves the caret past it.
        /// </summary>
        void AppendLineBreak()
        {
            var lineBreak = this.Selection.Start.InsertLineBreak();
            this.Selection.Select(lineBreak, lineBreak);
        }

        private bool ignoreChanged = false;

        /// <summary>
        /// The flag is set around the write so OnTextPropertyChanged sees it and does not rebuild
        /// the document from its own output.
        /// </summary>
        void UpdateTextProperty()
        {
            if (ignoreChanged)
            {
                return;
            }
            ignoreChanged = true;
            this.Text = GetContent();
            ignoreChanged = false;
        }

        /// <summary>
        /// Returns null when there are no blocks, otherwise joins paragraphs with a newline and
        /// skips any block that is not a Paragraph. For two paragraphs holding "a" and "b" the
        /// result is "a", Environment.NewLine, "b".
        /// </summary>
        private string GetContent()
        {
            if (this.Document == null || this.Document.Blocks == null)
            {
                return null;
            }
            if (this.Document.Blocks.Count == 0)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            bool firstParagraph = true;
            foreach (var item in this.Document.Blocks)
            {
                if (item is Paragraph)
                {
                    if (firstParagraph)
                    {
                        firstParagraph = false;
                    }
                    else
                    {
                        sb.AppendLine();
                    }
                    Paragraph paragraph = item as Paragraph;
                    this.AppendParagraphContent(sb, paragraph);
                }
            }
            return sb.ToString();
        }

        private void AppendParagraphContent(StringBuilder sb, Paragraph paragraph)
        {
            if (paragraph == null || paragraph.Inlines == null)
            {
                return;
            }

            foreach (var item in paragraph.Inlines)
            {
                this.AppendInlineContent(sb, item);
            }
        }

        /// <summary>
        /// Whole-inline form: a Run gives its text, a LineBreak a newline, and an emoji container
        /// its Emoji code from Tag; a container whose Tag is not an Emoji, or any other inline,
        /// adds nothing.
        /// </summary>
        private void AppendInlineContent(StringBuilder sb, Inline inline)
        {
            Run run = inline as Run;
            if (run != null)
            {
                sb.Append(run.Text);
                return;
            }

            LineBreak lineBreak = inline as LineBreak;
            if (lineBreak != null)
            {
                sb.AppendLine();
                return;
            }

            InlineUIContainer inlineUIContainer = inline as InlineUIContainer;
            if (inlineUIContainer != null)
            {
                var emoji = inlineUIContainer.Tag as Emoji;
                sb.Append(emoji?.Code);
            }

        }


        /// <summary>
        /// Bounded form used for the first and last inlines of a selection: only a Run is cut to
        /// the text between the two pointers, and a container contributes its whole code whatever
        /// the pointers are.
        /// </summary>
        private void AppendInlineContent(StringBuilder sb, Inline inline, TextPointer startLoc, TextPointer endLoc)
        {
            if (inline is InlineUIContainer)
            {
                var emoji = (inline as InlineUIContainer)?.Tag as Emoji;
                sb.Append(emoji?.Code);
            }
            else if (inline is Run)
            {
                if (startLoc != null && endLoc != null)
                {
                    sb.Append(new TextRange(startLoc, endLoc).Text);
                }

            }
            else if (inline is LineBreak)
            {
                sb.AppendLine();
            }

        }

        #region Copy and Paste
        /// <summary>
        /// Builds the copied text from the selection. A start inside a Paragraph with an end in the
        /// FlowDocument is taken as the whole document, so GetContent is returned. Otherwise the
        /// start inline is read from startLoc to its end, each following sibling is read whole, and
        /// the inline holding the selection end is read up to that end. The walk follows NextInline
        /// within one paragraph, so if the end lies elsewhere the loop stops at null and the text
        /// ends with that paragraph.
        /// </summary>
        private string GetSelectedContent()
        {
            var selection = this.Selection;
            if (selection.IsEmpty)
            {
                return null;
            }
            DependencyObject startParent = selection.Start.Parent;
            DependencyObject endParent = selection.End.Parent;
            if (startParent is Paragraph && endParent is FlowDocument)
            {
                return this.GetContent();
            }


            Paragraph paragraph = null;
            Inline inline = null;
            TextPointer startLoc = selection.Start;
            // A start in a Paragraph rather than an inline means the selection begins at the
            // paragraph edge, so reading starts at the content start of its first inline.
            if (startParent is Inline)
            {
                inline = startParent as Inline;
                paragraph = inline.Parent as Paragraph;
            }
            else if (startParent is Paragraph)
            {
                paragraph = selection.Start.Parent as Paragraph;
                if (paragraph != null)
                {
                    inline = paragraph.Inlines.FirstInline;
                }
                if (inline != null)
                {
                    startLoc = inline.ContentStart;
                }
            }

            if (paragraph == null || inline == null)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            // Start and end in the same inline: only the range between them is read.
            if (inline == endParent)
            {
                this.AppendInlineContent(sb, inline, startLoc, selection.End);
                return sb.ToString();
            }
            this.AppendInlineContent(sb, inline, startLoc, inline.ContentEnd);
            inline = inline.NextInline;
            while (inline != null && inline != selection.End.Parent)
            {
                this.AppendInlineContent(sb, inline);
                inline = inline.NextInline;
            }
            if (inline != null)
            {
                this.AppendInlineContent(sb, inline, inline.ContentStart, selection.End);

            }
            return sb.ToString();
        }


        /// <summary>
        /// Removes the part of one inline between the two pointers and returns true only if the
        /// inline itself was taken out of the paragraph. Containers are removed whole. For a Run
        /// "hello" with startLoc at offset 1 and endLoc at offset 3, the text becomes "h" plus
        /// "lo", giving "hlo"; an empty result removes the Run.
        /// </summary>
        private bool RemoveSelectionInInline(Paragraph paragraph, Inline inline, TextPointer startLoc, TextPointer endLoc)
        {
            if (inline is InlineUIContainer)
            {
                paragraph.Inlines.Remove(inline);
                return true;
            }
            if (inline is Run)
            {

                Run run = inline as Run;
                Run preRun = new Run(new TextRange(run.ContentStart, startLoc).Text);
                Run endRun = new Run(new TextRange(endLoc, run.ContentEnd).Text);
                run.Text = preRun.Text + endRun.Text;
                if (string.IsNullOrEmpty(run.Text))
                {
                    paragraph.Inlines.Remove(run);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Mirrors GetSelectedContent but deletes instead of reading, and then places the caret
        /// where the removed range began.
        /// </summary>
        private void RemoveSelection()
        {
            var selection = this.Selection;
            if (selection.IsEmpty)
            {
                return;
            }
            DependencyObject startParent = selection.Start.Parent;
            DependencyObject endParent = selection.End.Parent;
            // The same whole-document case as in copying, so all blocks are cleared.
            if (startParent is Paragraph && endParent is FlowDocument)
            {
                this.Document.Blocks.Clear();
                return;
            }


            Paragraph paragraph = null;
            Inline inline = null;
            TextPointer startLoc = selection.Start;
            if (startParent is Inline)
            {
                inline = startParent as Inline;
                paragraph = inline.Parent as Paragraph;
            }
            else if (startParent is Paragraph)
            {
                paragraph = selection.Start.Parent as Paragraph;
                if (paragraph != null)
                {
                    inline = paragraph.Inlines.FirstInline;
                }
                if (inline != null)
                {
                    startLoc = inline.ContentStart;
                }
            }

            if (paragraph == null || inline == null)
            {
                return;
            }



            // Kept before any removal so the caret has an anchor if the start inline itself is
            // removed.
            Inline prevInline = inline.PreviousInline;

            if (inline == endParent)
            {
                // The offset is taken before the Run text is rewritten, because the pointers into
                // the old text are not used afterwards; the caret is then set at the same offset
                // in the new text. For "hello" with the selection starting at offset 1, the caret
                // lands after "h".
                var startOffset = inline.ContentStart.GetOffsetToPosition(startLoc);
                if (this.RemoveSelectionInInline(paragraph, inline, startLoc, selection.End))
                {
                    if (prevInline == null)
                    {
                        this.CaretPosition = paragraph.ContentStart;
                    }
                    else
                    {
                        this.CaretPosition = prevInline.ContentEnd;
                    }
                    return;
                }
                var newpointer = inline.ContentStart.GetPositionAtOffset(startOffset);
                if (newpointer != null)
                {
                    this.CaretPosition = newpointer;
                }
                return;
            }
            // Several inlines: the first is trimmed from startLoc to its end, those between are
            // removed whole, and the one holding the selection end is trimmed from its start. If
            // the first inline is removed, the caret falls back to the end of the inline before
            // it, or to the paragraph start when there is none.
            Inline beg = inline;
            inline = inline.NextInline;
            if (this.RemoveSelectionInInline(paragraph, beg, startLoc, beg.ContentEnd))
            {
                beg = prevInline;
            }
            Inline delInline = null;
            while (inline != null && inline != selection.End.Parent)
            {
                delInline = inline;
                inline = inline.NextInline;
                paragraph.Inlines.Remove(delInline);
            }
            if (inline != null)
            {
                this.RemoveSelectionInInline(paragraph, inline, inline.ContentStart, selection.End);
            }
            if (beg == null)
            {
                this.CaretPosition = paragraph.ContentStart;
            }
            else
            {
                this.CaretPosition = beg.ContentEnd;
            }
        }
        #endregion

        #region Insert
        /// <summary>
        /// Splits text on EmojiManager matches, inserting the plain text between matches with
        /// InsertText and each match with InsertEmojiByCode, each at the current caret, which every
        /// insert moves forward. For a 5-character text with one match at Index 1 and Length 3,
        /// "text[0]" is inserted, then the emoji, then index becomes 4 and the last character
        /// follows. A match whose code has no emoji inserts nothing, so its text is dropped.
        /// </summary>
        public void Insert(string text)
        {
            if (text == null)
            {
                return;
            }
            var matches = EmojiManager.Matches(text);
            if (matches.Count == 0)
            {
                this.InsertText(text, this.CaretPosition);
                return;
            }



            int index = 0;
            int count = 0;
            string plainText = null;
            foreach (Match item in matches)
            {
                count = item.Index - index;
                if (count > 0)
                {
                    plainText = text.Substring(index, count);
                    this.InsertText(plainText, this.CaretPosition);
                }

                this.InsertEmojiByCode(item.Value, this.CaretPosition);

                index = item.Index + item.Length;
            }

            if (index < text.Length)
            {
                plainText = text.Substring(index);
                this.InsertText(plainText, this.CaretPosition);
            }

        }

        /// <summary>
        /// Inserts text at startLoc and moves the caret past it, handling three kinds of parent for
        /// the pointer.
        /// </summary>
        private void InsertText(string text, TextPointer startLoc)
        {
            if (startLoc.Parent is Run)
            {
                Run run = startLoc.Parent as Run;
                // The distance to the Run end is measured before and after inserting; their
                // difference is the inserted length. With 2 symbols after the pointer and "XY"
                // inserted, the distance grows from 2 to 4 and the caret moves forward 2 from
                // startLoc.
                int bef = startLoc.GetOffsetToPosition(run.ContentEnd);
                startLoc.InsertTextInRun(text);
                int end = startLoc.GetOffsetToPosition(run.ContentEnd);
                var newpointer = startLoc.GetPositionAtOffset(end - bef);
                if (newpointer != null)
                {
                    this.CaretPosition = newpointer;
                }

                return;
            }

            // A pointer inside an emoji container cannot hold text, so a new Run is placed right
            // after the container.
            InlineUIContainer container = startLoc.Parent as InlineUIContainer;
            if (container != null)
            {
                Paragraph paragraph = container.Parent as Paragraph;
                Run run = new Run(text);
                if (paragraph != null)
                {
                    paragraph.Inlines.InsertAfter(container, run);
                }
                this.CaretPosition = run.ContentEnd;
                return;
            }
            // A pointer at paragraph or document level appends the text to the end of the
            // paragraph, reusing its last Run when there is one. For a document pointer the first
            // block is used; if it is not a Paragraph, all blocks are replaced with one empty
            // Paragraph.
            if (startLoc.Parent is Paragraph || startLoc.Parent is FlowDocument)
            {
                Paragraph paragraph = startLoc.Parent as Paragraph;
                if (paragraph == null)
                {
                    FlowDocument document = startLoc.Parent as FlowDocument;
                    paragraph = document.Blocks.FirstBlock as Paragraph;
                    if (paragraph == null)
                    {
                        document.Blocks.Clear();
                        paragraph = new Paragraph();
                        document.Blocks.Add(paragraph);
                    }
                }

                Run run = paragraph.Inlines.LastInline as Run;
                if (run != null)
                {
                    run.Text += text;
                }
                else
                {
                    run = new Run(text);
                    paragraph.Inlines.Add(run);
                }

                this.CaretPosition = run.ContentEnd;
            }


        }


        /// <summary>
        /// Looks an emoji up by its code; an unknown code or any exception while inserting gives
        /// false and leaves the document as it was.
        /// </summary>
        private bool InsertEmojiByCode(string emojiCode, TextPointer startLoc)
        {
            Emoji emoji = EmojiManager.FindEmojiByCode(emojiCode);
            if (emoji == null)
            {
                return false;
            }
            try
            {
                return InsertEmoji(emoji, startLoc);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same as InsertEmojiByCode but looks the emoji up by its name.
        /// </summary>
        private bool InsertEmojiByName(string name, TextPointer startLoc)
        {
            Emoji emoji = EmojiManager.FindEmojiByName(name);
            if (emoji == null)
            {
                return false;
            }
            try
            {
                return InsertEmoji(emoji, startLoc);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the colon and name just typed before startLoc with the emoji image. For a Run
        /// "hi :ab" with the caret at its end, preText has 7 characters; removing the name length 2
        /// plus 1 for the opening colon keeps "hi ", then the image and a Run with the text after
        /// the caret follow. A pointer outside a Run, or any exception here, returns false so the
        /// closing colon is typed normally.
        /// </summary>
        private bool ConvertToEmoji(string name, TextPointer startLoc)
        {
            Emoji emoji = EmojiManager.FindEmojiByName(name);
            if (emoji == null)
            {
                return false;
            }
            if (!(startLoc.Parent is Run))
            {
                return false;
            }
            try
            {
                Run run = startLoc.Parent as Run;

                // The image is sized from the Run's font size so it matches the surrounding text.
                InlineUIContainer container = EmojiControlHelper.CreateEmojiImage(emoji, run.FontSize);



                string preText = new TextRange(run.ContentStart, startLoc).Text;
                Run endRun = new Run(new TextRange(startLoc, run.ContentEnd).Text);
                run.Text = preText.Substring(0, preText.Length - name.Length - 1);
                Paragraph paragraph = run.Parent as Paragraph;
                InlineCollection inlines = paragraph.Inlines;
                inlines.InsertAfter(run, container);

                inlines.InsertAfter(container, endRun);
                if (string.IsNullOrEmpty(run.Text))
                {
                    inlines.Remove(run);
                }
                // The caret goes to the start of the trailing Run, so typing continues after the
                // image even when that Run is empty.
                this.CaretPosition = endRun.ContentStart;

                return true;
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// Places an emoji image at startLoc and moves the caret after it; returns false only when
        /// the pointer's parent is none of a Run, Paragraph, FlowDocument or InlineUIContainer.
        /// </summary>
        private bool InsertEmoji(Emoji emoji, TextPointer startLoc)
        {
            if (startLoc.Parent is Run)
            {
                // A Run is split at the pointer: it keeps the text before, the image follows, then
                // a new Run with the rest; an empty leading Run is removed.
                Run run = startLoc.Parent as Run;
                InlineUIContainer container = EmojiControlHelper.CreateEmojiImage(emoji, run.FontSize);
                string preText = new TextRange(run.ContentStart, startLoc).Text;
                Run endRun = new Run(new TextRange(startLoc, run.ContentEnd).Text);
                Paragraph paragraph = run.Parent as Paragraph;
                InlineCollection inlines = paragraph.Inlines;
                run.Text = preText;
                inlines.InsertAfter(run, container);

                inlines.InsertAfter(container, endRun);
                if (string.IsNullOrEmpty(run.Text))
                {
                    paragraph.Inlines.Remove(run);
                }

                this.CaretPosition = endRun.ContentStart;
            }
            else if (startLoc.Parent is Paragraph || startLoc.Parent is FlowDocument)
            {
                Paragraph paragraph;
                if (startLoc.Parent is Paragraph)
                {
                    paragraph = startLoc.Parent as Paragraph;
                }
                else
                {
                    var flowdocument = startLoc.Parent as FlowDocument;
                    paragraph = flowdocument.Blocks.FirstBlock as Paragraph;
                    if (paragraph == null)
                    {
                        flowdocument.Blocks.Clear();
                        paragraph = new Paragraph();
                        flowdocument.Blocks.Add(paragraph);
                    }

                }

                // The image goes at the end of the paragraph, followed by an empty Run so the
                // caret sits inside a Run and the next InsertText adds to it.
                InlineUIContainer container = EmojiControlHelper.CreateEmojiImage(emoji, paragraph.FontSize);
                paragraph.Inlines.Add(container);
                Run run = new Run();
                paragraph.Inlines.Add(run);
                this.CaretPosition = run.ContentEnd;
            }
            else
            {
                InlineUIContainer container = startLoc.Parent as InlineUIContainer;
                if (container != null)
                {
                    Paragraph paragraph = container.Parent as Paragraph;
                    // A pointer in an existing emoji puts the new one right after it, sized from
                    // that container's font size.
                    InlineUIContainer newcontainer = EmojiControlHelper.CreateEmojiImage(emoji, container.FontSize);

                    if (paragraph != null)
                    {
                        paragraph.Inlines.InsertAfter(container, newcontainer);
                    }
                    this.CaretPosition = newcontainer.ContentEnd;
                }
                else
                {
                    return false;
                }
            }


            return true;
        }

        #endregion
    }
}
