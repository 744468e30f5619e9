/*
 * Turns a string with <b>, <i>, </b> and </i> tags into a series of WPF Runs inside a private
 * TextBlock that serves as the control's content. Each change to Text rebuilds every inline from
 * scratch, and TextWrapping is copied onto the inner TextBlock. Tags are found without regard to
 * case, and weight and style act as simple on/off flags, so nesting is not tracked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TELSALIA.Controls
{
  /// <summary>
  /// A control that let's you format text with the common HTML tags:
  /// - &lt;b&gt;...&lt;/b&gt;
  /// - &lt;i&gt;...&lt;/i&gt;
  /// </summary>

  public class RichTextBlock : ContentControl
  {
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(RichTextBlock), new PropertyMetadata(null, OnTextChanged));
    /// <summary>
    /// The constructor copies this default onto the inner TextBlock, because the change callback
    /// only runs when the value is changed later.
    /// </summary>
    public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(RichTextBlock),
      new PropertyMetadata(TextWrapping.Wrap, OnTextWrappingChanged));

    private TextBlock textBlock;

    public string Text
    {
      get
      {
        return (string)GetValue(TextProperty);
      }
      set
      {
        SetValue(TextProperty, value);
      }
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      ((RichTextBlock)d).OnTextChanged(e);
    }

    protected virtual void OnTextChanged(DependencyPropertyChangedEventArgs e)
    {
      UpdateTextBlockInlines();
    }

    public TextWrapping TextWrapping
    {
      get
      {
        return (TextWrapping)GetValue(TextWrappingProperty);
      }
      set
      {
        SetValue(TextWrappingProperty, value);
      }
    }

    private static void OnTextWrappingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      ((RichTextBlock)d).OnTextWrappingChanged(e);
    }

    protected virtual void OnTextWrappingChanged(DependencyPropertyChangedEventArgs e)
    {
      // The constructor creates textBlock, so it is already there before any property change can
      // reach this line.
      textBlock.TextWrapping = (TextWrapping)e.NewValue;
    }

    public RichTextBlock()
    {
      // use a private TextBlock as Content property, and expose the TextBlock API
      textBlock = new TextBlock { TextWrapping = TextWrapping };
      this.Content = textBlock;
    }

    private void UpdateTextBlockInlines()
    {
      // Clearing comes first so that each rebuild replaces the earlier runs instead of adding to
      // them.
      var text = System.StringExtensions.ReplaceSmileys(Text);
      // clear any cahced previous inline objects
      textBlock.Inlines.Clear();

      // build a list of runs which allows to set HTML tags in the Text property

      FontWeight weight = FontWeights.Normal;
      // Weight and style last across loop passes, so an opening tag applies to every later run
      // until a closing tag of its kind. Any closing tag resets to normal: in "<b><b>x</b>y", x is
      // bold and y is normal.
      FontStyle style = FontStyles.Normal;

      while (text.Length > 0) // parse until all characters were considered
      {
        // Tag positions come from a lowercase copy, so "<B>" also counts, while the run text is
        // cut from the original and keeps its case.
        var lower = text.ToLower();
        var bPos = lower.IndexOf("<b>");
        var iPos = lower.IndexOf("<i>");
        var bePos = lower.IndexOf("</b>");
        var iePos = lower.IndexOf("</i>");
        string origTag = null;
        bool? weightOrStyleChanged = null;
        var runLength = text.Length;

        // find the closest start/end character for bold or italic
        if (bPos >= 0 && (iPos == -1 || iPos > bPos) && (bePos == -1 || bePos > bPos) && (iePos == -1 || iePos > bPos))
        {
          weightOrStyleChanged = true;
          runLength = bPos;
          origTag = "b";
        }
        else if (iPos >= 0 && (bPos == -1 || bPos > iPos) && (bePos == -1 || bePos > iPos) && (iePos == -1 || iePos > iPos))
        {
          weightOrStyleChanged = true;
          runLength = iPos;
          origTag = "i";
        }
        else if (bePos >= 0 && (iPos == -1 || iPos > bePos) && (bPos == -1 || bPos > bePos) && (iePos == -1 || iePos > bePos))
        {
          weightOrStyleChanged = false;
          runLength = bePos;
          origTag = "b";
        }
        else if (iePos >= 0 && (iPos == -1 || iPos > iePos) && (bPos == -1 || bPos > iePos) && (bePos == -1 || bePos > iePos))
        {
          weightOrStyleChanged = false;
          runLength = iePos;
          origTag = "i";
        }
        // add a run with the current attributes
        if (runLength > 0)
        {
          // When a tag sits at position 0, runLength is 0, so no empty Run is added.
          var run = new Run() { FontWeight = weight, FontStyle = style, Text = text.Substring(0, runLength) };
          textBlock.Inlines.Add(run);
        }

        // adjust the current attributes: bold or italic changed
        if (weightOrStyleChanged.HasValue)
        {
          // Skips over the tag itself: 3 characters for an opening tag, 4 for a closing one. For
          // "ab<i>c", iPos is 2, so "ab" is added as plain text, runLength becomes 5, and "c" is
          // then added in italic.
          runLength += weightOrStyleChanged.Value ? 3 : 4;
          if (!weightOrStyleChanged.Value)
          {
            if (origTag == "b") weight = FontWeights.Normal;
            if (origTag == "i") style = FontStyles.Normal;
          }
          else
          {
            if (origTag == "b") weight = FontWeights.Bold;
            if (origTag == "i") style = FontStyles.Italic;
          }
        }

        // take the next characters
        text = text.Length > runLength ? text.Substring(runLength) : "";
      }
    }
  }
}
