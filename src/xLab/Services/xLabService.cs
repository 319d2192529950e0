/*
 * Looks up a static test row by code and user rows by id or code through Dapper queries on the
 * shared apidb.xLab connection, and inserts new users through Dapper.Contrib. The three lookups
 * share one pattern: a parameterized query, the first matching row mapped to a DTO, and null
 * whenever nothing matches or an exception is thrown.
 */
namespace xLab.Services
{
    using System;
    using System.Threading.Tasks;
    using System.Linq;

    using Dapper;
    using Dapper.Contrib.Extensions;

    using Microsoft.Extensions.Logging;

    using WebPortal.Services;
    using xLab.Common;

    
    public class xLabService : ApiService
    {
        public async Task<TestsDto> GetTestByCodeAsync(string testcode_)
        {
            try
            {
                string query_ = @"
SELECT
    t.*
FROM
    teststatic t
WHERE
    t.ts_code = @TestCode";
                // The code is bound as a parameter rather than spliced into the SQL; if several
                // rows share a code, FirstOrDefault keeps only the first returned.
                var test_ = await apidb.xLab.QueryAsync<TestsDto>(query_, new { TestCode = testcode_ });
                if (test_ is null)
                {
                    return null;
                }
                return test_.FirstOrDefault();
            }
            catch (Exception)
            {
            }
            // Reached only after a swallowed exception, so callers cannot tell a query failure
            // from a missing test.
            return null;
        }

        public async Task<UserDto> GetUserByIdAsync(int uid)
        {
            try
            {
                string query_ = @"
SELECT
    u.*
FROM
    users u
WHERE
    u.uid = @UserID";
                // Same lookup pattern as the test query; no matching uid yields null.
                var users_ = await apidb.xLab.QueryAsync<UserDto>(query_, new { UserID = uid });
                if (users_ is null)
                {
                    return null;
                }
                return users_.FirstOrDefault();
            }
            catch (Exception)
            {
            }
            return null;
        }

        public async Task<UserDto> GetUserByCodeAsync(string ucode_)
        {
            try
            {
                string query_ = @"
SELECT
    u.*
FROM
    users u
WHERE
    u.ucode = @UserCode";
                var users_ = await apidb.xLab.QueryAsync<UserDto>(query_, new { UserCode = ucode_ });
                if (users_ is null)
                {
                    return null;
                }
                return users_.FirstOrDefault();
            }
            catch (Exception)
            {
            }
            return null;
        }

        public async Task<int> InsertUserAsync(UserDto dto_)
        {
            // Unlike the lookups, exceptions here reach the caller; Dapper.Contrib returns the
            // generated key as the result.
            return await apidb.xLab.InsertAsync<UserDto>(dto_);
        }

        /// <summary>
        /// Both dependencies go straight to the base class, which supplies the apidb used by every
        /// method here.
        /// </summary>
        public xLabService(
            ApiDatabase apidb_,
            ILoggerFactory loggerFactory_
            )
            : base(apidb_, loggerFactory_)
        {
        }
    }
}
