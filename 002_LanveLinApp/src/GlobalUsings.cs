// System.Diagnostics also has an ActivityKind; the App's activity kinds are the Core's.
global using ActivityKind = LanveLin.Core.ActivityKind;
