/*
 * Declares an immutable record that pairs an update's version string with an untyped inner object.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Velopack;
using Velopack.Sources;

namespace FenneRia.Services.Services.Operations;

public sealed record AvailableUpdate(string Version, object Inner);
