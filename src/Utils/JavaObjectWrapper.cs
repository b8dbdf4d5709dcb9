namespace Babel.Android.Utils
{
    /// <summary>
    /// Carries a managed value where a Java object is required (LiveData values, DiffUtil payloads).
    /// </summary>
    public class JavaObjectWrapper<T> : Java.Lang.Object
    {
        public T Obj { get; set; }
    }
}
