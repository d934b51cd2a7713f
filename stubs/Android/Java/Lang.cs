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

        public Object(IntPtr handle, JniHandleOwnership transfer)
        {
        }

        public IntPtr Handle => IntPtr.Zero;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public static implicit operator Object(int value) => new Boxed(value);
        public static implicit operator Object(long value) => new Boxed(value);
        public static implicit operator Object(bool value) => new Boxed(value);
        public static implicit operator Object(double value) => new Boxed(value);
        public static implicit operator Object(string value) => value == null ? null : new String(value);

        public static explicit operator int(Object value) => Convert.ToInt32(Unbox(value));
        public static explicit operator long(Object value) => Convert.ToInt64(Unbox(value));
        public static explicit operator bool(Object value) => Convert.ToBoolean(Unbox(value));
        public static explicit operator double(Object value) => Convert.ToDouble(Unbox(value));
        public static explicit operator string(Object value) => value?.ToString();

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
        char CharAt(int index);

        int Length();

        string ToString();
    }

    public sealed class String : Object, ICharSequence
    {
        readonly string _value;

        public String(string value)
        {
            _value = value ?? "";
        }

        public char CharAt(int index) => _value[index];

        public int Length() => _value.Length;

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

        public string Name => Type.FullName;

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

        public IntPtr Handle => IntPtr.Zero;

        public void Dispose()
        {
        }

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
        public RuntimeException()
        {
        }

        public RuntimeException(string message) : base(message)
        {
        }
    }
}
