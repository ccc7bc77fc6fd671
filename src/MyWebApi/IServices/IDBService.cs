/*
 * Declares the database work the API needs: serial lookups, storing install keys, advancing the
 * token chain and logging requests. Each implementing object is lent from a pool and must be
 * handed back with Release after use.
 */
#nullable disable
namespace MyWebApi.IServices
{
    public interface IDBService
    {
        bool SnInfoSimple(string serialnum, out SNInfoSimple snInfo);
        bool SnInfoFull(string serialnum, out SNInfoFull snInfo);
        void DoInstalled(int id, byte[] installkey, out string err);
        void DoGetToken(string serialnum, byte[] installkey, byte[] sessionkey, byte[] prevToken, byte[] token, out string err);
        void LogRequest(string serialnum, logEndpoint endpoint, string ip, string request, string response, int respCode, bool fromCatchBlock);
        // Hands this object back to the pool it came from
        void Release();
    }
}
