/// <summary>
/// Serves as the program entry point and passes control straight to GameDiscovery.RunWorker.
/// </summary>
class DiscoveryWorker {
    static void Main() {
        GameDiscovery.RunWorker();
    }
}
