/*
 * Attached properties that fill a TextBlock's Inlines from marked-up strings. Setting
 * TextWithFormatting, or any highlight or image property, runs SetInlineExpression. It clears the
 * Inlines and rebuilds them through GetInlines: a regex finds [link]…[/link],
 * [highlight]…[/highlight] and [image] tags, InlineGenerators maps each tag type to a factory, and
 * the text between tags becomes plain Runs. TextWithNewLines writes the same Inlines collection by
 * a separate path, so whichever property changed last sets the content. Changing LinkCommand
 * retargets the existing Hyperlinks without a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace LorveDor.Installer.Themes.Behaviors
{
    public static class TextBlockHelper
    {
        private const string TextGroupName = "text";
        private const string FormattingTypeGroupName = "type";
        private const string LinkBlockName = "link";
        private const string HighlightBlockName = "highlight";
        private const string ImageBlockName = "image";

        /// <summary>
        /// The backreference \k&lt;type&gt; makes the closing tag match the opening one, and the
        /// lazy .*? ends the text at the first such closing tag, so tags do not nest. Without
        /// RegexOptions.Singleline the dot does not match a newline, so tagged text must stay on
        /// one line. An opening tag with no closing tag does not match and stays in the output as
        /// plain text.
        /// </summary>
        private static readonly Regex RegexTextWithFormatting = new(@"(\[(?<type>link|highlight)\](?<text>.*?)\[/(\k<type>)\])|\[(?<type>image)\]", RegexOptions.Compiled);

        /// <summary>
        /// Keyed by the regex's type group value. Each factory receives the tag's inner text (empty
        /// for images) and the target TextBlock, and reads that TextBlock's attached properties at
        /// the moment the inline is built.
        /// </summary>
        private static Dictionary<string, Func<string, TextBlock, Inline>> InlineGenerators = new()
        {
            { LinkBlockName, LinkFactory },
            { HighlightBlockName, HighlightTextFactory },
            { ImageBlockName, ImageFactory },
        };

        public static readonly DependencyProperty TextWithFormattingProperty = DependencyProperty.RegisterAttached("TextWithFormatting", typeof(string), typeof(TextBlockHelper), new PropertyMetadata(string.Empty, OnTextWithFormattingChanged));
        public static readonly DependencyProperty TextWithNewLinesProperty = DependencyProperty.RegisterAttached("TextWithNewLines", typeof(string), typeof(TextBlockHelper), new PropertyMetadata(string.Empty, OnTextWithNewLinesChanged));

        public static readonly DependencyProperty LinkCommandProperty = DependencyProperty.RegisterAttached("LinkCommand", typeof(ICommand), typeof(TextBlockHelper), new PropertyMetadata(null, OnLinkCommandChanged));
        /// <summary>
        /// Brush, style, weight and image changes rebuild every inline from TextWithFormatting,
        /// because the factories read these values only when an inline is created.
        /// </summary>
        public static readonly DependencyProperty HighlightBrushProperty = DependencyProperty.RegisterAttached("HighlightBrush", typeof(Brush), typeof(TextBlockHelper), new PropertyMetadata(null, OnStyleChanged));
        public static readonly DependencyProperty HighlightStyleProperty = DependencyProperty.RegisterAttached("HighlightStyle", typeof(Style), typeof(TextBlockHelper), new PropertyMetadata(null, OnStyleChanged));
        public static readonly DependencyProperty HighlightFontWeightProperty = DependencyProperty.RegisterAttached("HighlightFontWeight", typeof(FontWeight), typeof(TextBlockHelper), new PropertyMetadata(FontWeights.Regular, OnStyleChanged));
        public static readonly DependencyProperty InlineImageProperty = DependencyProperty.RegisterAttached("InlineImage", typeof(Inline), typeof(TextBlockHelper), new PropertyMetadata(null, OnImageChanged));

        public static string GetTextWithFormatting(DependencyObject obj)
        {
            return (string)obj.GetValue(TextWithFormattingProperty);
        }

        public static void SetTextWithFormatting(DependencyObject obj, string value)
        {
            obj.SetValue(TextWithFormattingProperty, value);
        }

        public static string GetTextWithNewLines(DependencyObject obj)
        {
            return (string)obj.GetValue(TextWithNewLinesProperty);
        }

        public static void SetTextWithNewLines(DependencyObject obj, string value)
        {
            obj.SetValue(TextWithNewLinesProperty, value);
        }

        public static ICommand GetLinkCommand(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(LinkCommandProperty);
        }

        public static void SetLinkCommand(DependencyObject obj, ICommand value)
        {
            obj.SetValue(LinkCommandProperty, value);
        }

        public static Brush GetHighlightBrush(DependencyObject obj)
        {
            return (Brush)obj.GetValue(HighlightBrushProperty);
        }

        public static void SetHighlightBrush(DependencyObject obj, Brush value)
        {
            obj.SetValue(HighlightBrushProperty, value);
        }

        public static Style GetHighlightStyle(DependencyObject obj)
        {
            return (Style)obj.GetValue(HighlightStyleProperty);
        }

        public static void SetHighlightStyle(DependencyObject obj, Style value)
        {
            obj.SetValue(HighlightStyleProperty, value);
        }

        public static FontWeight GetHighlightFontWeight(DependencyObject obj)
        {
            return (FontWeight)obj.GetValue(HighlightFontWeightProperty);
        }

        public static void SetHighlightFontWeight(DependencyObject obj, FontWeight value)
        {
            obj.SetValue(HighlightFontWeightProperty, value);
        }

        public static Inline GetInlineImage(DependencyObject obj)
        {
            return (Inline)obj.GetValue(InlineImageProperty);
        }

        public static void SetInlineImage(DependencyObject obj, Inline value)
        {
            obj.SetValue(InlineImageProperty, value);
        }

        /// <summary>
        /// The link's own text becomes its CommandParameter, so one command on the TextBlock can
        /// tell links apart. The command is read here when the link is built and replaced later by
        /// UpdateLinkCommand.
        /// </summary>
        private static Inline LinkFactory(string text, TextBlock textBlockParam)
        {
            Hyperlink link = new Hyperlink
            {
                Command = TextBlockHelper.GetLinkCommand(textBlockParam),
                CommandParameter = text
            };

            SetAutomationIdForLink(link, text, textBlockParam);

            link.Inlines.Add(text);
            return link;
        }

        private static Inline HighlightTextFactory(string text, TextBlock textBlock)
        {
            // With a style set, the highlight brush is ignored. The weight is applied in both
            // branches, and as a local value it overrides any weight the style sets. Without a
            // brush the run keeps the inherited foreground.
            Style style = TextBlockHelper.GetHighlightStyle(textBlock);
            if (style == null)
            {
                Run run = new Run(text)
                {
                    FontWeight = GetHighlightFontWeight(textBlock)
                };
                Brush brush = GetHighlightBrush(textBlock);
                if (brush != null)
                {
                    run.Foreground = brush;
                }
                return run;
            }

            Run result = new Run(text)
            {
                Style = style,
                FontWeight = GetHighlightFontWeight(textBlock)
            };

            return result;
        }

        /// <summary>
        /// Returns the shared InlineImage instance itself, or an empty Run as a placeholder when
        /// none is set, so the tag renders nothing.
        /// </summary>
        private static Inline ImageFactory(string text, TextBlock textBlock)
        {
            return TextBlockHelper.GetInlineImage(textBlock) ?? new Run();
        }

        private static void OnTextWithFormattingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock textBlock) TextBlockHelper.SetInlineExpression(textBlock, e.NewValue as string);
        }

        private static void OnTextWithNewLinesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock textBlock) TextBlockHelper.SetInlinesFromTextWithNewLines(textBlock, e.NewValue as string);
        }

        private static void OnLinkCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock textBlock) TextBlockHelper.UpdateLinkCommand(textBlock, e.NewValue as ICommand);
        }

        private static void OnImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock textBlock) TextBlockHelper.SetInlineExpression(textBlock, GetTextWithFormatting(textBlock));
        }

        /// <summary>
        /// Rebuilds only from TextWithFormatting. Because SetInlineExpression clears first, a
        /// TextBlock filled through TextWithNewLines ends up empty when this runs while
        /// TextWithFormatting is empty.
        /// </summary>
        private static void OnStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock textBlock) TextBlockHelper.SetInlineExpression(textBlock, GetTextWithFormatting(textBlock));
        }

        /// <summary>
        /// Clearing first also detaches a previously added InlineImage from this TextBlock, so the
        /// rebuild can add the same instance again.
        /// </summary>
        private static void SetInlineExpression(TextBlock textBlock, string value)
        {
            textBlock.Inlines.Clear();

            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            var inlines = GetInlines(textBlock, value);

            textBlock.Inlines.AddRange(inlines);
        }

        private static void SetInlinesFromTextWithNewLines(TextBlock textBlock, string value)
        {
            textBlock.Inlines.Clear();

            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            // Splits on '\n' only. Each non-blank line becomes a Run and each blank or
            // whitespace-only line becomes a LineBreak, so "a\n\nb" gives Run, LineBreak, Run,
            // while "a\nb" gives two adjacent Runs. A '\r' left over from "\r\n" stays in the Run
            // text.
            var linesAsInline = value.Split(new []{'\n'}).Select(text =>
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return new Run
                    {
                        Text = text,
                    } as Inline;
                }

                return new LineBreak();
            });

            textBlock.Inlines.AddRange(linesAsInline);
        }

        /// <summary>
        /// Walks the matches in order, with startIndex marking the end of the text consumed so far.
        /// Each plain segment between matches has one leading space and one trailing space split
        /// off into standalone Run(" ") inlines, and the rest becomes a single Run. For "Read the
        /// [link]terms[/link] now", the match starts at 9, so "Read the" and " " are added, then
        /// the Hyperlink. startIndex then becomes 9 + 18 = 27, and the tail yields " " and "now".
        /// </summary>
        private static Inline[] GetInlines(TextBlock textBlock, string value)
        {
            
            int startIndex = 0;

            List<Inline> result = new();
            var matches = RegexTextWithFormatting.Matches(value);

            foreach (Match match in matches)
            {
                Group group = match.Groups[0];
                int matchStartIndex = group.Index;

                if (matchStartIndex > startIndex)
                {
                    int endIndex = matchStartIndex;
                    // Only one space is split off on each side; any further spaces stay inside the
                    // text Run.
                    if (value[startIndex] == ' ')
                    {
                        result.Add(new Run(" "));
                        startIndex++;
                    }
                    if (endIndex > startIndex && value[endIndex - 1] == ' ')
                    {
                        endIndex--;
                    }

                    if (endIndex > startIndex)
                    {
                        Run normalText = new(value.Substring(startIndex, endIndex - startIndex));
                        result.Add(normalText);
                    }
                    // After a trim, endIndex points at the removed space. Otherwise it points at
                    // the tag's '[', so no space is added.
                    if (value[endIndex] == ' ')
                    {
                        result.Add(new Run(" "));
                    }
                }

                string groupTypeName = match.Groups[FormattingTypeGroupName].Value;

                // The regex yields only the three keys in InlineGenerators, so the throw is
                // reached only if a type is added to the pattern without a matching factory.
                if (InlineGenerators.TryGetValue(groupTypeName, out var generate))
                {
                    // Image tags have no text group, so the image factory gets an empty string.
                    var text =  groupTypeName == ImageBlockName ? "" : match.Groups[TextGroupName].Value;
                    var expression = generate(text, textBlock);
                    // One InlineImage can have only one parent, so a repeated image tag adds nothing.
                    if (!result.Contains(expression))
                    {
                        result.Add(expression);
                    }
                }
                else
                {
                    throw new NotImplementedException($"There is no generator for the recognized group type {groupTypeName}!");
                }

                // Moves past the whole tag, markup included, so the next plain segment starts
                // right after the closing tag.
                startIndex = matchStartIndex + group.Value.Length;
            }

            // The tail after the last match only loses a leading space; its trailing spaces stay
            // in its Run.
            if (value.Length > startIndex)
            {
                if (value[startIndex] == ' ')
                {
                    result.Add(new Run(" "));
                    startIndex++;
                }
                if (value.Length > startIndex)
                {
                    Run normalText = new(value.Substring(startIndex, value.Length - startIndex));
                    result.Add(normalText);
                }
                
            }

            return result.ToArray();
        }

        /// <summary>
        /// Only top-level Hyperlinks in Inlines are updated, which covers every link that
        /// GetInlines creates.
        /// </summary>
        private static void UpdateLinkCommand(TextBlock textBlock, ICommand command)
        {
            foreach (Hyperlink link in textBlock.Inlines.OfType<Hyperlink>())
            {
                link.Command = command;
            }
        }

        /// <summary>
        /// For base id "Footer" and link text "Privacy Policy" this sets "Footer.PrivacyPolicy".
        /// Blank link text or a null base id leaves the link without an id.
        /// </summary>
        private static void SetAutomationIdForLink(Hyperlink hyperlink, string linkText, TextBlock textBlockParam)
        {
            if (string.IsNullOrWhiteSpace(linkText))
            {
                return;
            }

            string baseId = AutomationProperties.GetAutomationId(textBlockParam);
            if (baseId != null)
            {
                AutomationProperties.SetAutomationId(hyperlink, baseId + "." + linkText.Replace(" ", string.Empty));
            }
        }
    }
}
