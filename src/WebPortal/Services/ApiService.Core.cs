/*
 * Reads and adds lookup rows on a portal client's database, plus a text asset from the portal
 * database and ethnic groups from xLab, for the other parts of this class to use when mapping xLab
 * records onto portal records. Each method takes a fresh connection from ApiDatabase and disposes
 * it when it returns. Inserts get their new id by running SELECT LAST_INSERT_ID() in the same
 * batch as the INSERT. InsertOrUpdateSample walks a sample, its medications, its orders and their
 * ICDs inside one client transaction. For each record SaveRecord picks insert, update or delete
 * from the record's recordstatus, and a failed transaction is reported as a SaveUpdateError
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using WebPortal.Types;
using xLab.Types;

namespace WebPortal.Services
{
    /// <summary>
    /// The portal's service over its databases: lookups and inserts on a client's database, used by
    /// the other parts of this class to map xLab records onto portal records.
    /// </summary>
    public partial class ApiService
    {
        /// <summary>
        /// Every method opens its own connection from this, so no connection or transaction is
        /// shared between calls.
        /// </summary>
        protected readonly ApiDatabase apidb;

        /// <summary>
        /// Only the database is kept; the logger factory is never used, so passing null is
        /// accepted.
        /// </summary>
        public ApiService(ApiDatabase apidb_, ILoggerFactory loggerFactory_)
        {
            apidb = apidb_;
        }

        public async Task<string> GetTextAsset(string name_)
        {
            // The using declaration disposes the connection at return; Dapper opens a closed
            // connection for the call and closes it again.
            using var portalDb = apidb.Portal;
            // A name with no row yields null rather than throwing.
            return await portalDb.QueryFirstOrDefaultAsync<string>("SELECT `value` FROM text_asset WHERE `name` = @name", new { name = name_ });
        }

        public async Task<List<Race>> GetRaces(string clientId_)
        {
            using var clientDb = apidb.Client(clientId_);
            return (await clientDb.QueryAsync<Race>("SELECT idx, code FROM race")).ToList();
        }

        public async Task<List<dynamic>> GetEthnicGroups(string clientId_)
        {
            using var clientDb = apidb.Client(clientId_);
            // Rows come back as dynamic objects with idx and code members, not as a typed model.
            return (await clientDb.QueryAsync("SELECT idx, code FROM ethnicgroup")).ToList();
        }

        public async Task<List<XLabEthnicGroup>> GetXLabEthnicGroups()
        {
            using var xlabDb = apidb.xLab;
            // This reads the xLab database, so its column names (e_idx, e_code) differ from the
            // client tables.
            return (await xlabDb.QueryAsync<XLabEthnicGroup>("SELECT e_idx, e_code FROM ethnicgroup")).ToList();
        }

        public async Task<List<Relationship>> GetRelationships(string clientId_)
        {
            using var clientDb = apidb.Client(clientId_);
            return (await clientDb.QueryAsync<Relationship>("SELECT idx, Code FROM relationship")).ToList();
        }

        public async Task<List<BillingType>> GetBillingTypes(string clientId_)
        {
            using var clientDb = apidb.Client(clientId_);
            return (await clientDb.QueryAsync<BillingType>("SELECT idx, code, `desc` FROM billingtype")).ToList();
        }

        /// <summary>Sets the new idx on the billing type.</summary>
        public async Task InsertBillingType(string clientId_, BillingType bt_)
        {
            using var clientDb = apidb.Client(clientId_);
            // Both statements run as one batch on one connection, so LAST_INSERT_ID() is the id
            // this INSERT generated, and ExecuteScalar returns it as the first value of the only
            // result set.
            bt_.idx = await clientDb.ExecuteScalarAsync<int>(@"
INSERT INTO billingtype (code, `desc`) VALUES (@code, @desc);
SELECT LAST_INSERT_ID();", bt_);
        }

        public async Task<List<InsuranceCompany>> GetInsuranceCompanies(string clientId_)
        {
            using var clientDb = apidb.Client(clientId_);
            return (await clientDb.QueryAsync<InsuranceCompany>("SELECT * FROM insurance")).ToList();
        }

        /// <summary>Sets the new Idx on the company; a carrier code already there throws WP2ObjectExistsException.</summary>
        public async Task AddInsuranceCompany(string clientId_, InsuranceCompany ic_)
        {
            // The try also covers opening the connection, but only a MySqlException with
            // DuplicateKeyEntry is translated; every other exception propagates unchanged.
            try
            {
                using var clientDb = apidb.Client(clientId_);
                ic_.Idx = await clientDb.ExecuteScalarAsync<int>(@"
INSERT INTO insurance (Name, Addr1, Addr2, City, State, Zip, Phone, Fax, Contact, CarrierCode)
VALUES (@Name, @Addr1, @Addr2, @City, @State, @Zip, @Phone, @Fax, @Contact, @CarrierCode);
SELECT LAST_INSERT_ID();", ic_);
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
            {
                // When the carrier code is a duplicate, ic_.Idx keeps whatever value it had before
                // the call.
                throw new WP2ObjectExistsException($"Insurance company with carrier code '{ic_.CarrierCode}' already exists.");
            }
        }

        public async Task<List<PhysicianViewModel>> GetPhysiciansInternal(string clientId_)
        {
            using var clientDb = apidb.Client(clientId_);
            return (await clientDb.QueryAsync<PhysicianViewModel>("SELECT * FROM physician")).ToList();
        }

        public async Task<PhysicianViewModel> GetPhysicianById(string clientId_, string id_)
        {
            using var clientDb = apidb.Client(clientId_);
            return await clientDb.QueryFirstOrDefaultAsync<PhysicianViewModel>("SELECT * FROM physician WHERE id = @id", new { id = id_ });
        }

        public async Task<PhysicianViewModel> AddPhysician(string clientId_, PhysicianAddModel model_)
        {
            using var clientDb = apidb.Client(clientId_);
            int id = await clientDb.ExecuteScalarAsync<int>(@"
INSERT INTO physician (code, upin, lastName, firstName, middleName, enabled)
VALUES (@code, @upin, @lastName, @firstName, @middleName, @enabled);
SELECT LAST_INSERT_ID();", model_);
            // The view model copies the inserted fields except enabled, and its id is the
            // generated one.
            return new PhysicianViewModel { id = id, code = model_.code, upin = model_.upin, lastName = model_.lastName, firstName = model_.firstName, middleName = model_.middleName };
        }

        public async Task<List<Medication>> GetMedications(string clientId_)
        {
            using var clientDb = apidb.Client(clientId_);
            return (await clientDb.QueryAsync<Medication>("SELECT idx AS Idx, name AS Name FROM medications")).ToList();
        }

        /// <summary>Returns the medication with its new Idx.</summary>
        public async Task<Medication> AddMedication(string clientId_, Medication model_)
        {
            using var clientDb = apidb.Client(clientId_);
            // The caller's object is changed in place and returned, so both references see the new
            // Idx.
            model_.Idx = await clientDb.ExecuteScalarAsync<int>("INSERT INTO medications (name) VALUES (@Name); SELECT LAST_INSERT_ID();", model_);
            return model_;
        }

        public async Task<List<SysTest>> GetSysTests(string clientId_)
        {
            using var clientDb = apidb.Client(clientId_);
            return (await clientDb.QueryAsync<SysTest>("SELECT * FROM systests")).ToList();
        }

        /// <summary>Sets the new ts_id on the test.</summary>
        public async Task InsertTestAsync(string clientId_, SysTest test_)
        {
            using var clientDb = apidb.Client(clientId_);
            // ts_id is left out of the column list so the database generates it, then it is
            // written back onto the caller's test.
            test_.ts_id = await clientDb.ExecuteScalarAsync<int>(@"
INSERT INTO systests (ts_name, ts_code, ts_instructions, ts_container, ts_supports_priority, ts_requires_approval, ts_order, ts_visible)
VALUES (@ts_name, @ts_code, @ts_instructions, @ts_container, @ts_supports_priority, @ts_requires_approval, @ts_order, @ts_visible);
SELECT LAST_INSERT_ID();", test_);
        }

        public async Task<List<Icd>> GetIcds(string clientId_)
        {
            using var clientDb = apidb.Client(clientId_);
            return (await clientDb.QueryAsync<Icd>("SELECT idx AS Idx, code AS Code, description AS Description FROM icd")).ToList();
        }

        public async Task<IcdViewModel> AddIcd(string clientId_, IcdAddModel model_)
        {
            using var clientDb = apidb.Client(clientId_);
            // The add model's Code and Description are returned in the lower-case view model
            // together with the generated id.
            int id = await clientDb.ExecuteScalarAsync<int>("INSERT INTO icd (code, description) VALUES (@Code, @Description); SELECT LAST_INSERT_ID();", model_);
            return new IcdViewModel { id = id, code = model_.Code, description = model_.Description };
        }

        /// <summary>Enabled users only, unless the model's Params hold ShowDisabled.</summary>
        public async Task<PagedResponse<UserViewModel>> PagedGetUsers(string clientId_, SyncfusionGridReqModel model_)
        {
            var sb = new StringBuilder("SELECT * FROM `user`");
            // Params that are null, or that lack the key, both add the filter, because
            // null?.ContainsKey gives null, which is not true. Example: Params {"ShowDisabled":
            // false} still shows disabled users, since only the key's presence is checked.
            if (model_.Params?.ContainsKey("ShowDisabled") != true)
                sb.AppendLine(" WHERE `enabled` = 1");
            // Ordering comes before the LIMIT that QueryAsync_WithRowCount appends, so pages are
            // stable; the COUNT query wraps this same SQL, so Count covers every matching row.
            sb.AppendLine(" ORDER BY `user_id`");
            using var clientDb = apidb.Client(clientId_);
            (var count, IEnumerable<WebPortalUser> result) = await clientDb.QueryAsync_WithRowCount<WebPortalUser>(sb, new DynamicParameters(), model_);
            // Result holds only the requested page, while Skip is echoed back so the grid can
            // place it.
            return new PagedResponse<UserViewModel> { Result = result.Select(u => u.ToViewModel()).ToArray(), Count = count, Skip = model_.Skip };
        }

        public async Task<UserViewModel> GetUserById(string clientId_, string id_)
        {
            using var clientDb = apidb.Client(clientId_);
            // The null-conditional returns null for an unknown id instead of calling ToViewModel
            // on nothing.
            return (await clientDb.QueryFirstOrDefaultAsync<WebPortalUser>("SELECT * FROM `user` WHERE `user_id` = @id", new { id = id_ }))?.ToViewModel();
        }

        public async Task<UserViewModel> GetUserByCode(string clientId_, string code_)
        {
            using var clientDb = apidb.Client(clientId_);
            return (await clientDb.QueryFirstOrDefaultAsync<WebPortalUser>("SELECT * FROM `user` WHERE `user_code` = @code", new { code = code_ }))?.ToViewModel();
        }

        /// <summary>Claims the next visit number from the portal database's sequence.</summary>
        public string ClaimNextVrn()
        {
            using var portalDb = apidb.Portal;
            // Inserting an empty row advances the vrn auto-increment, and each call claims a new
            // number. The "D7" format pads to at least seven digits: id 42 gives "V0000042", and
            // ids past 9999999 simply give more digits.
            return "V" + portalDb.ExecuteScalar<long>("INSERT INTO vrn () VALUES (); SELECT LAST_INSERT_ID();").ToString("D7");
        }

        /// <summary>
        /// Saves the sample ("New" inserts, "Dirty" updates) and then its medications, orders and
        /// their ICDs by their own recordstatus ("Delete" removes them), in one transaction.
        /// </summary>
        public async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdateSample(string clientId_, Sample sample_)
        {
            var resp = new InsertOrUpdateResp();
            // ClientTransaction returns null only after commit. Any exception thrown inside the
            // body leaves the transaction uncommitted and surfaces here as a non-null result.
            if (await apidb.ClientTransaction(clientId_, async (db, txn, ct) => {
                // The sample goes first so that a New sample's generated sid, filled in by
                // InsertAsync, can be copied into its children.
                await SaveRecord(db, txn, sample_, sample_.recordstatus, null);
                sample_.recordstatus = "Existing";
                // Iterating a copy lets deleted medications be removed from the live list without
                // breaking the loop.
                foreach (var med in sample_.Medications.ToList()) {
                    med.sid = sample_.sid;
                    if (!await SaveRecord(db, txn, med, med.recordstatus, "DELETE FROM sample_meds WHERE idx = @idx")) { sample_.Medications.Remove(med); }
                }
                foreach (var order in sample_.Orders.ToList()) {
                    order.sample_sid = sample_.sid;
                    // Deleting an order first removes its order_icd rows by oid and then the
                    // order; continue skips the ICD loop for it.
                    if (!await SaveRecord(db, txn, order, order.recordstatus, "DELETE FROM order_icd WHERE oid = @order_id; DELETE FROM orders WHERE order_id = @order_id")) { sample_.Orders.Remove(order); continue; }
                    foreach (var icd in order.OrderIcds.ToList()) {
                        // For a New order this is the id just generated by InsertAsync, so the ICD
                        // links to the saved row.
                        icd.oid = order.order_id;
                        icd.sid = sample_.sid;
                        if (!await SaveRecord(db, txn, icd, icd.recordstatus, "DELETE FROM order_icd WHERE idx = @idx")) { order.OrderIcds.Remove(icd); }
                    }
                }
            }) != null) {
                // Any failure yields this single error with code 3 and an empty field name; the
                // exception itself is not passed on.
                resp.Values.Add(new SaveUpdateError { ErrorCode = 3, FieldName = "", ErrorText = $"Failed to Save Sample" });
            }
            return new ApiResponse<InsertOrUpdateResp>(resp);
        }

        /// <summary>Writes one record as its recordstatus says; false when it was deleted.</summary>
        private static async Task<bool> SaveRecord<T>(MySqlConnection db_, MySqlTransaction txn_, T record_, string recordstatus_, string deleteSql_) where T : class
        {
            // Any status other than the three cases, for example "Existing", writes nothing but
            // still falls through to be marked "Existing".
            switch (recordstatus_) {
                case "New":
                    await db_.InsertAsync(record_, trans: txn_);
                    break;
                case "Dirty":
                    await db_.UpdateAsync(record_, trans: txn_);
                    break;
                case "Delete":
                    // Dapper binds the delete SQL's parameters from the record's own properties,
                    // such as @idx or @order_id.
                    await db_.ExecuteAsync(deleteSql_, record_, txn_);
                    return false;
            }
            // Set through reflection because T is only constrained to class; every record type
            // passed here declares a public recordstatus.
            typeof(T).GetProperty("recordstatus").SetValue(record_, "Existing");
            return true;
        }
    }
}
