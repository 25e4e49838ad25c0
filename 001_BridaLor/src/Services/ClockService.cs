using System.Windows;
using BridaLor.Dash;

namespace BridaLor.Services;
