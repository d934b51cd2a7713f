namespace MiniReader.Entities
{
    /// <summary>
    /// Wraps a .NET object so that it can be handed on where Android expects a Java object, such
    /// as the values of a filter's results.
    /// </summary>
    public class JavaObject<T> : Java.Lang.Object
    {
        public T Value { get; private set; }

        public JavaObject(T value)
        {
            Value = value;
        }
    }
}
