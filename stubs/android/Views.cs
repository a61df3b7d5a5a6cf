// A stand-in for the Android platform, for running the app here: views, widgets, colours and window insets.
using System.Text;
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace Android.Graphics
{
    // Views are not drawn here, so a colour keeps no value.
    public struct Color
    {
        public static Color White => default;
        /// <summary>
        /// Any text gives the same value here, where Android throws IllegalArgumentException for a
        /// colour it cannot parse.
        /// </summary>
        public static Color ParseColor(string text) => default;
    }

    public class Insets
    {
        public int Left, Top, Right, Bottom;
    }
}

namespace Android.Views
{
    public enum GravityFlags { CenterVertical = 16, Center = 17 }
    public enum Keycode { Back = 4 }
    public class KeyEvent { }

    public class WindowInsets(Insets bars)
    {
        public static readonly WindowInsets Consumed = new(new Insets());
        // The device has no display cutout.
        public Insets GetInsets(int types) => (types & Type.SystemBars()) != 0 ? bars : new Insets();

        public static class Type
        {
            public static int SystemBars() => 7;
            public static int DisplayCutout() => 128;
        }
    }

    // Views are not drawn here: colours, gravity and sizes are taken and not used.
    public class View(Context context) : Java.Lang.Object
    {
        public interface IOnApplyWindowInsetsListener
        {
            WindowInsets OnApplyWindowInsets(View v, WindowInsets insets);
        }

        IOnApplyWindowInsetsListener _insetsListener;
        bool _fitsSystemWindows;
        internal Insets Padding = new();
        public Context Context => context;
        public bool Clickable, Focusable;
        public ViewGroup.LayoutParams LayoutParameters;
        public event EventHandler Click;

        public void SetPadding(int left, int top, int right, int bottom) => Padding = new Insets { Left = left, Top = top, Right = right, Bottom = bottom };
        public void SetBackgroundColor(Color color) { }
        public void SetFitsSystemWindows(bool fits) => _fitsSystemWindows = fits;
        public void SetOnApplyWindowInsetsListener(IOnApplyWindowInsetsListener listener) => _insetsListener = listener;
        internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);

        internal void ApplyWindowInsets(WindowInsets insets)
        {
            if (_insetsListener != null) _insetsListener.OnApplyWindowInsets(this, insets);
            else if (_fitsSystemWindows) Padding = insets.GetInsets(WindowInsets.Type.SystemBars());
        }

        internal virtual IEnumerable<View> Tree() => new[] { this };
        internal virtual void Render(StringBuilder sb) { }
    }

    public class ViewGroup(Context context) : View(context)
    {
        public class LayoutParams
        {
            public const int MatchParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { }
        }

        readonly List<View> _children = new();
        public void AddView(View child) => _children.Add(child);

        public void AddView(View child, LayoutParams layoutParams)
        {
            child.LayoutParameters = layoutParams;
            _children.Add(child);
        }

        internal override IEnumerable<View> Tree() => _children.SelectMany(c => c.Tree()).Prepend(this);

        internal override void Render(StringBuilder sb)
        {
            foreach (var child in _children)
            {
                child.Render(sb);
                sb.Append(this is Widget.LinearLayout { Orientation: Widget.Orientation.Horizontal } ? " " : "\n");
            }
        }
    }
}

namespace Android.Widget
{
    public enum Orientation { Horizontal, Vertical }
    public enum ToastLength { Long = 1 }

    public class LinearLayout(Context context) : ViewGroup(context)
    {
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height, float weight = 0) : base(width, height) { }
            public void SetMargins(int left, int top, int right, int bottom) { }
        }

        public Orientation Orientation;
        public void SetGravity(GravityFlags gravity) { }
    }

    public class ScrollView(Context context) : ViewGroup(context) { }

    public class TextView(Context context) : View(context)
    {
        public string Text;
        public float TextSize;
        public GravityFlags Gravity;
        public void SetTextColor(Color color) { }
        public void SetTextIsSelectable(bool selectable) { }
        internal override void Render(StringBuilder sb) => sb.Append(Clickable ? "[" + Text + "]" : Text);
    }

    public class EditText(Context context) : TextView(context)
    {
        public string Hint;
    }

    public class Toast
    {
        Context _context;
        string _text;
        public static Toast MakeText(Context context, string text, ToastLength duration) => new() { _context = context, _text = text };
        public void Show() => _context.Device.Print("toast: " + _text);
    }
}
