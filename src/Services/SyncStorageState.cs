/*
 * Holds an immutable snapshot of storage-sync progress for observers: title, text, progress bar
 * values and an error flag. Its setters are private, so the only way to create one is through the
 * nested Builder, which copies its settable fields into a new instance.
 */
namespace Babel.Android.Services
{
    public class SyncStorageState
    {
        public string Title { get; private set; }
        public string Text { get; private set; }
        public int Max { get; private set; }
        public int Progress { get; private set; }
        public bool Indeterminate { get; private set; }
        public bool IsError { get; private set; }

        /// <summary>
        /// Any field left unset keeps its default (null, 0 or false). For example, an error state
        /// built with only Title, Text and IsError has Max 0.
        /// </summary>
        public class Builder
        {
            public string Title { get; set; }
            public string Text { get; set; }
            public int Max { get; set; }
            public int Progress { get; set; }
            public bool Indeterminate { get; set; }
            public bool IsError { get; set; }

            public SyncStorageState Build()
            {
                return new SyncStorageState
                {
                    Title = Title,
                    Text = Text,
                    Max = Max,
                    Progress = Progress,
                    Indeterminate = Indeterminate,
                    IsError = IsError
                };
            }
        }
    }
}
