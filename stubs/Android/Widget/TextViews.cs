// Stand-in for Android (Xamarin.Android's Android.Widget text views, buttons, images, progress and toasts): widgets
// that hold their state and raise their events.
using System;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        string _text = "";

        public TextView(Context context) : base(context)
        {
        }

        public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>Setting the text raises TextChanged, as Android's text watchers see every setText.</summary>
        public string Text
        {
            get => _text;
            set
            {
                string old = _text;
                _text = value ?? "";
                TextChanged?.Invoke(this, new TextChangedEventArgs(new Java.Lang.String(_text), 0, old.Length, _text.Length));
            }
        }

        public Java.Lang.ICharSequence TextFormatted
        {
            get => new Java.Lang.String(_text);
            set => Text = value?.ToString();
        }

        public string Hint { get; set; }

        /// <summary>The error shown on the field (null when none).</summary>
        public string Error { get; set; }

        public Color CurrentTextColor { get; private set; } = Color.Black;

        public Typeface Typeface { get; private set; } = Typeface.Default;

        public TypefaceStyle TypefaceStyle { get; private set; }

        public TextPaint Paint { get; } = new TextPaint();

        public IMovementMethod MovementMethod { get; set; }

        public ITransformationMethod TransformationMethod { get; set; }

        public InputTypes InputType { get; set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        /// <summary>
        /// The buffer type is ignored in this stub, unlike Android, where it decides whether the
        /// view keeps an editable buffer.
        /// </summary>
        public void SetText(string text, BufferType type) => Text = text;

        public void SetTextColor(Color color) => CurrentTextColor = color;

        /// <summary>
        /// The style is only stored here, unlike Android, whose setTypeface with a nonzero style
        /// derives a bold or italic typeface from the given one.
        /// </summary>
        public void SetTypeface(Typeface typeface, TypefaceStyle style)
        {
            Typeface = typeface ?? Typeface.Default;
            TypefaceStyle = style;
        }

        public Drawable[] GetCompoundDrawables() => new Drawable[4];

        public sealed class BufferType : Java.Lang.Object
        {
            BufferType()
            {
            }

            public static BufferType Editable { get; } = new BufferType();
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }

        public Button(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class CompoundButton : Button
    {
        bool _checked;

        public CompoundButton(Context context) : base(context)
        {
        }

        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>Changing the state raises CheckedChange, also when the code sets it.</summary>
        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value)
                    return;
                _checked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public void Toggle() => Checked = !Checked;

        /// <summary>A tap toggles the button, then raises Click.</summary>
        public override bool PerformClick()
        {
            Toggle();
            base.PerformClick();
            // Always true in this stub, unlike Android, which returns whether a click listener
            // handled the click.
            return true;
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }

        public Switch(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public partial class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>The drawable or mipmap id shown (0 when none).</summary>
        public int ImageResource { get; private set; }

        public virtual void SetImageResource(int resId) => ImageResource = resId;
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }

        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Progress is not clamped to Max in this stub, unlike Android, which keeps it within its
        /// minimum and Max.
        /// </summary>
        public int Progress { get; set; }

        public int Max { get; set; } = 100;

        public bool Indeterminate { get; set; }

        public ColorStateList ProgressTintList { get; set; }

        public ColorStateList ProgressBackgroundTintList { get; set; }
    }

    public class NumberPicker : LinearLayout
    {
        int _value;
        IFormatter _formatter;

        public NumberPicker(Context context) : base(context)
        {
        }

        public NumberPicker(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Changing MinValue or MaxValue leaves the current value alone in this stub, unlike
        /// Android, which moves it into the new range.
        /// </summary>
        public int MinValue { get; set; }

        public int MaxValue { get; set; }

        /// <summary>Setting the value in code raises no ValueChanged (as on Android); the host's choice does.</summary>
        public int Value
        {
            get => _value;
            set => _value = Math.Max(MinValue, Math.Min(MaxValue, value));
        }

        public event EventHandler<ValueChangeEventArgs> ValueChanged;

        public void SetFormatter(IFormatter formatter) => _formatter = formatter;

        internal string DisplayedValue => _formatter != null ? _formatter.Format(_value) : _value.ToString();

        /// <summary>What a person scrolling the wheel does.</summary>
        internal void Choose(int value)
        {
            int old = _value;
            Value = value;
            if (old != _value)
                ValueChanged?.Invoke(this, new ValueChangeEventArgs(old, _value));
        }

        public interface IFormatter : IJavaObject
        {
            string Format(int value);
        }

        public class ValueChangeEventArgs : EventArgs
        {
            public ValueChangeEventArgs(int oldVal, int newVal)
            {
                OldVal = oldVal;
                NewVal = newVal;
            }

            public int OldVal { get; }

            public int NewVal { get; }
        }
    }

    public class Toast : Java.Lang.Object
    {
        Toast(string text, ToastLength duration)
        {
            Text = text;
            Duration = duration;
        }

        public string Text { get; private set; }

        public ToastLength Duration { get; set; }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);

        public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.Resources.GetString(resId), duration);

        /// <summary>
        /// Showing only records the text under AndroidStub.Recorded.Toasts in this stub, while
        /// Android puts the toast on screen.
        /// </summary>
        public void Show() => AndroidStub.Recorded.Add(AndroidStub.Recorded.Toasts, Text);

        /// <summary>
        /// Does nothing in this stub, unlike Android, which hides the toast.
        /// </summary>
        public void Cancel()
        {
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(Java.Lang.ICharSequence text, int start, int before, int after)
        {
            Text = text;
            Start = start;
            BeforeCount = before;
            AfterCount = after;
        }

        public Java.Lang.ICharSequence Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }

    public class TextPaint : Android.Graphics.Paint
    {
        public bool UnderlineText { get; set; }
    }

    [Flags]
    public enum InputTypes
    {
        Null = 0,
        ClassText = 1,
        ClassNumber = 2,
        ClassPhone = 3,
        ClassDatetime = 4,
        TextVariationEmailAddress = 0x20,
        TextVariationPersonName = 0x60,
        TextVariationPassword = 0x80,
        TextVariationVisiblePassword = 0x90,
        NumberFlagDecimal = 0x2000,
    }
}
