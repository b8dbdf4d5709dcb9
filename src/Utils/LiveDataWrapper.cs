/*
 * A MutableLiveData that keeps a .NET value of type T inside one JavaObjectWrapper. Observers
 * receive that same wrapper each time and read the current value through it. Set and Post store a
 * value and then notify; the parameterless versions notify again with the stored value.
 */
using Android.Runtime;
using AndroidX.Lifecycle;
using Java.Lang;

namespace Babel.Android.Utils
{
    public class LiveDataWrapper<T>: MutableLiveData
    {
        readonly JavaObjectWrapper<T> data = new JavaObjectWrapper<T>();

        protected LiveDataWrapper(System.IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public LiveDataWrapper() : base()
        {
        }

        public T GetValue()
        {
            return data.Obj;
        }

        public override void PostValue(Object value)
        {
            // The argument is ignored, so observers always get the shared wrapper whatever object
            // is passed in.
            base.PostValue(data);
        }

        public override void SetValue(Object value)
        {
            base.SetValue(data);
        }

        public void Set(T o)
        {
            data.Obj = o;

            SetValue(data);
        }

        public void Post(T o)
        {
            data.Obj = o;

            PostValue(data);
        }

        public void Set()
        {
            SetValue(data);
        }

        public void Post()
        {
            PostValue(data);
        }
    }
}
