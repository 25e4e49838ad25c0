using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using BridaLor.Models;
using BridaLor.Services;
using BridaLor.Telemetry;
using BridaLor.Vision;
using BridaLor.Vision.Telemetry;

namespace BridaLor.Views;
