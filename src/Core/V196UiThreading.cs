using System.Text.Json;
using System.Windows.Threading;
using Obtetec.Views;

namespace Obtetec.Core;
