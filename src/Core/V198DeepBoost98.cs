using System.Net.Http;
using System.Text.Json;
using Obtetec.Native;

namespace Obtetec.Core;
