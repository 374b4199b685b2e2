using System.Net.Http;
using System.Text.Json;

namespace Obtetec.Core;
