/*
 * Shared display texts; ServerIsBusy is writable, so any assignment affects all readers.
 */
namespace AppInfoCenter.Common
{
    public static class FriendlyMessagePool
    {
        public static string ServerIsBusy = "服务器忙，请稍后再试。";
    }
}
