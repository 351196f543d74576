using System.IO.Compression;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed partial class EvlatiaCore
    {
    }
}
