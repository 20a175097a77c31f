using System.Security.Permissions;

#if TEST
using NDesk.Options;
#endif

#if NDESK_OPTIONS
namespace NDesk.Options
#else
namespace Mono.Options
#endif
{
  internal delegate void OptionAction<TKey, TValue> (TKey key, TValue value);

  internal enum OptionValueType
  {
    None,
    Optional,
    Required,
  }
}
