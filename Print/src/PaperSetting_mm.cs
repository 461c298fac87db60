using Print.Device;
using System.Collections.Immutable;
using System.Windows;

namespace Print;
