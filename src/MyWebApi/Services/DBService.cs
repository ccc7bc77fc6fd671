/*
 * Runs the API's SQL on a PostgreSQL connection that each instance opens in its constructor and
 * keeps for its lifetime. Queries use positional $n parameters built by one helper. The two
 * updates report through err whether any row matched. Release returns the instance to the pool
 * given at construction.
 */
#nullable disable
using MyWebApi.IServices;
using Npgsql;

namespace MyWebApi.Services
{
    // One open PostgreSQL connection for each pooled object
    public class DBService : IDBService
    {
        private readonly NpgsqlConnection _conn;
        private readonly IServicePool<IDBService> _pool;

        public DBService(string connectionString, IServicePool<IDBService> pool)
        {
            _conn = new NpgsqlConnection(connectionString);
            // Opening here means an unreachable database makes creating the instance throw, rather
            // than its first query.
            _conn.Open();
            _pool = pool;
        }

        private NpgsqlCommand command(string sql, params object[] values)
        {
            var cmd = new NpgsqlCommand(sql, _conn);
            foreach (var value in values)
            {
                // Values bind to $1, $2 and so on in argument order; null becomes DBNull so SQL
                // receives NULL.
                cmd.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
            }
            return cmd;
        }

        public bool SnInfoSimple(string serialnum, out SNInfoSimple snInfo)
        {
            // The simple form reuses the full query and returns the SNInfoFull instance typed as
            // its base.
            bool found = SnInfoFull(serialnum, out var full);
            snInfo = full;
            return found;
        }

        public bool SnInfoFull(string serialnum, out SNInfoFull snInfo)
        {
            snInfo = null;
            using var cmd = command("select id, number, vatno, cusname, emailaddr, expdate from sn where number = $1", serialnum);
            using var reader = cmd.ExecuteReader();
            // Only the first row is read. No row yields false, with snInfo left null.
            if (!reader.Read())
            {
                return false;
            }
            snInfo = new SNInfoFull
            {
                Id = reader.GetInt32(0),
                number = reader.GetString(1),
                vatno = reader.IsDBNull(2) ? null : reader.GetString(2),
                CusName = reader.IsDBNull(3) ? null : reader.GetString(3),
                EmailAddr = reader.IsDBNull(4) ? null : reader.GetString(4),
                ExpDate = reader.IsDBNull(5) ? null : reader.GetDateTime(5)
            };
            return true;
        }

        public void DoInstalled(int id, byte[] installkey, out string err)
        {
            // Clearing token restarts the chain, so the next gettoken must send a null PrevToken.
            // Zero changed rows means no serial has this id.
            using var cmd = command("update sn set installkey = $1, token = null where id = $2", installkey, id);
            err = cmd.ExecuteNonQuery() == 0 ? "SN not found" : null;
        }

        public void DoGetToken(string serialnum, byte[] installkey, byte[] sessionkey, byte[] prevToken, byte[] token, out string err)
        {
            // "is not distinct from" treats two NULLs as equal, so a null prevToken matches a
            // serial with no token yet. After a success the stored token changes, so replaying the
            // old one updates nothing.
            using var cmd = command("update sn set token = $1, sessionkey = $2 where number = $3 and installkey = $4 and token is not distinct from $5",
                token, sessionkey, serialnum, installkey, prevToken);
            err = cmd.ExecuteNonQuery() == 0 ? "Installkey or PrevToken not match" : null;
        }

        public void LogRequest(string serialnum, logEndpoint endpoint, string ip, string request, string response, int respCode, bool fromCatchBlock)
        {
            using var cmd = command("insert into requestlog (serialnum, endpoint, ip, request, response, respcode, fromcatch) values ($1, $2, $3, $4, $5, $6, $7)",
                serialnum, endpoint.ToString(), ip, request, response, respCode, fromCatchBlock);
            cmd.ExecuteNonQuery();
        }

        public void Release()
        {
            _pool.Release(this);
        }
    }
}
