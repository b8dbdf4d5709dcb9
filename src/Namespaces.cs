// Namespaces that some files import although none of the types they use live there.
namespace Babel.Android.Events { }

namespace Babel.Android.Exceptions { }

namespace Babel.Android.Utils.Extensions { }
