using System;

/// What this machine says about where things are.
internal static class Machine {
    /// The port the engine's service listens on: APP_SERVICE_PORT, or 3080,
    /// the port the engine usually has, when that is unset or not a number.
    public static int ServicePort() {
        int port;
        return int.TryParse(Environment.GetEnvironmentVariable("APP_SERVICE_PORT"), out port) ? port : 3080;
    }
}
