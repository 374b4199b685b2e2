using System.IO.Compression;
using System.Text.Json;
using Microsoft.Win32;

namespace Obtetec.Core;
