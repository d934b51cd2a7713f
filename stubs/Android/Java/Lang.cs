// Stand-in for Android (Xamarin.Android's Java.Lang): the Java object base, strings and exceptions.
using System;
using Android.Runtime;

namespace Java.Lang
{
    /// <summary>
    /// Base of every Android object. The conversions from and to .NET values are those of Xamarin
    /// (view.Tag = 5; (int)view.Tag).
    /// </summary>
    public class Object : IJavaObject
    {
        public Object()
        {
        }

        /// <summary>
        /// The handle and ownership are ignored here, while in Xamarin they give the object its
        /// Java peer.
        /// </summary>
        public Object(IntPtr handle, JniHandleOwnership transfer)
        {
        }

        /// <summary>
        /// Nothing is released here, while in Xamarin disposing releases the Java reference.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public static implicit operator Object(int value) => new Boxed(value);
        public static implicit operator Object(string value) => value == null ? null : new String(value);

        public static explicit operator int(Object value) => Convert.ToInt32(Unbox(value));

        /// <summary>A .NET value as the Java object Android would hand out (strings as Java.Lang.String).</summary>
        internal static Object Wrap(object value)
        {
            switch (value)
            {
                case null: return null;
                case Object javaObject: return javaObject;
                case string text: return new String(text);
                default: return new Boxed(value);
            }
        }

        static object Unbox(Object value)
        {
            if (value is Boxed boxed)
                return boxed.Value;
            throw new InvalidCastException("Not a boxed Java value: " + value?.GetType().FullName);
        }

        /// <summary>A .NET value held as a Java object (Java's Integer, Long, Boolean, Double).</summary>
        sealed class Boxed : Object
        {
            internal readonly object Value;

            internal Boxed(object value)
            {
                Value = value;
            }

            public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);

            public override bool Equals(object obj) => obj is Boxed other && Equals(Value, other.Value);

            public override int GetHashCode() => Value.GetHashCode();
        }
    }

    public interface ICharSequence : IJavaObject
    {
        string ToString();
    }

    public sealed class String : Object, ICharSequence
    {
        readonly string _value;

        public String(string value)
        {
            _value = value ?? "";
        }

        public override string ToString() => _value;

        public override bool Equals(object obj) => obj is String other && other._value == _value;

        public override int GetHashCode() => _value.GetHashCode();
    }

    public sealed class Class : Object
    {
        Class(Type type)
        {
            Type = type;
        }

        public Type Type { get; }

        public static Class FromType(Type type) => new Class(type);
    }

    public class Throwable : System.Exception, IJavaObject
    {
        public Throwable()
        {
        }

        public Throwable(string message) : base(message)
        {
        }

        public Throwable(string message, System.Exception inner) : base(message, inner)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A non-Java exception is wrapped here in a plain Throwable with its message, while
        /// Xamarin wraps it in a proxy throwable.
        /// </summary>
        public static Throwable FromException(System.Exception exception)
        {
            return exception as Throwable ?? new Throwable(exception.Message, exception);
        }
    }

    public class Exception : Throwable
    {
        public Exception()
        {
        }

        public Exception(string message) : base(message)
        {
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }
}
