using System.IO.Compression;
using System.Collections.Concurrent;
using ConVar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oxide.Core;
using Oxide.Core.Plugins;
using Oxide.Plugins;
using UnityEngine;

namespace Oxide.Plugins.BelroRaCore
{
    public sealed partial class EvlatiaCore
    {
    }
}
