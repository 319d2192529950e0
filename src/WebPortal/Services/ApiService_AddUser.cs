/*
 * Persists users, visits and visit insurance for one client database, reads visits, weight units
 * and Lorvolix settings, and maps an xLab patient into a MasterPatientObject. Each method opens
 * its own connection through apidb.Client(clientId_), or apidb.xLab for the xLab data server
 * table. Saves are driven by a recordstatus of "New" (insert) or "Dirty" (update), which is set to
 * "Existing" after success. InsertOrUpdateVisit saves the visit, then its insurance through
 * InsertOrUpdateVisitInsurance, then each sample through InsertOrUpdateSample. MapXlabToMaster
 * loads the lookup lists once and runs the mapping steps in a fixed order. Errors are collected as
 * SaveUpdateError entries in InsertOrUpdateResp.Values, and the first step that reports any stops
 * the chain.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using WebPortal.Types;
using WebPortal.Types.Crypto;
using MySqlConnector;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using xLab.Types;
using Microsoft.Extensions.Logging;

using WebPortal.Service.Extensions;
using Api = WebPortal.Services.ApiHelperExtensions;

namespace WebPortal.Services {
    public partial class ApiService {

        /// <summary>
        /// Maps the model to an entity, hashes the password and inserts the row, so the returned
        /// view model carries the stored id. A duplicate-key error from MySQL becomes
        /// WP2ObjectExistsException naming the username and code; every other exception propagates.
        /// </summary>
        public async Task<UserViewModel> AddUser(string clientId_, UserAddModel model_) {
            try {
                using (var clientDb = apidb.Client(clientId_)) {
                    WebPortalUser entity = model_.ToEntity();
                    // The hash must replace the plain value before InsertAsync, because the entity
                    // itself is what gets written.
                    entity.password = PasswordHash.HashPassword(entity.password);
                    // InsertAsync returns the generated key, which is copied into user_id so the
                    // caller gets the new id back.
                    entity.user_id = await clientDb.InsertAsync(entity);
                    return entity.ToViewModel();
                }
            } catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry) {
                throw new WP2ObjectExistsException($"User with username '{model_.username}' and/or code '{model_.code}' already exists.");
            }
        }

        /// <summary>
        /// Builds the UPDATE text step by step so the password column is only written when a new
        /// one is supplied. Returns the view model when at least one row is affected, and null
        /// otherwise, for example when no user has that id.
        /// </summary>
        public async Task<UserViewModel> EditUser(string clientId_, UserEditModel model_) {
            StringBuilder sb = new StringBuilder(@"
UPDATE `user` SET
    `enabled` = @enabled,
    `user_code` = @code,
    `user_fname` = @firstName,
    `user_lname` = @lastName,
    `full_name` = @fullName,
    `username` = @username,
    `action_name` = @homePage,
    `permissions` = @permissions
");
            using (var clientDb = apidb.Client(clientId_)) {
                WebPortalUser entity = model_.ToEntity();
                var param = new DynamicParameters();
                param.Add("@enabled", entity.enabled);
                param.Add("@code", entity.user_code);
                param.Add("@firstName", entity.user_fname);
                param.Add("@lastName", entity.user_lname);
                param.Add("@fullName", entity.full_name);
                param.Add("@username", entity.username);
                param.Add("@homePage", entity.action_name);
                param.Add("@permissions", entity.acl);
                // A password of "   " trims to empty, so the stored hash is kept; "abc" is hashed
                // and written. The untrimmed value is what gets hashed.
                if (!string.IsNullOrEmpty(entity.password?.Trim())) {
                    // The leading comma continues the SET list, so this must be appended before
                    // the WHERE clause added below.
                    sb.AppendLine(", `password` = @password");
                    param.Add("@password", PasswordHash.HashPassword(entity.password));
                }
                sb.AppendLine("WHERE `user_id` = @id");
                param.Add("@id", entity.user_id);
                // ExecuteAsync yields the affected row count, and only a count above zero returns
                // the view model.
                return await clientDb.ExecuteAsync(sb.ToString(), param) > 0 ? entity.ToViewModel() : null;
            }
        }

        /// <summary>
        /// Asks PagedGetUsers for users with Take set to -1 and the ShowDisabled and ShowSystem
        /// flags set to 1, and returns its Result as a list. MapXlabToMaster uses it as its user
        /// lookup.
        /// </summary>
        private async Task<List<UserViewModel>> GetUsersInternal(string clientId_) {
            var model = new SyncfusionGridReqModel { Take = -1, Params = new Dictionary<string, object> { { "ShowDisabled", 1 }, { "ShowSystem", 1 } } };
            return (await PagedGetUsers(clientId_, model)).Result.ToList();
        }

        /// <summary>
        /// Inserts a "New" record inside a client transaction and stores the generated key in idx,
        /// or updates a "Dirty" record by key. Any other status leaves the database untouched and
        /// returns an empty response. Failures add error code 3 for insert or 4 for update, and any
        /// exception returns Api.UnableToFetchData instead.
        /// </summary>
        public async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdateVisitInsurance(string clientId_, VisitInsurance vi_) {
            try {
                InsertOrUpdateResp resp = new InsertOrUpdateResp();
                switch (vi_.recordstatus) {
                    case "New":
                        // A non-null result from ClientTransaction is treated as failure, so the
                        // record stays "New".
                        if (await apidb.ClientTransaction(clientId_, async (db, txn, ct) => {
                            vi_.idx = (int)await db.InsertAsync(vi_, trans: txn);
                        }) != null) {
                            resp.Values.Add(new SaveUpdateError { ErrorCode = 3, FieldName = "", ErrorText = $"Failed to Insert VisitInsurance" });
                            return new ApiResponse<InsertOrUpdateResp>(resp);
                        }
                        // Marking it "Existing" means a repeat call with the same object neither
                        // inserts nor updates again.
                        vi_.recordstatus = "Existing";
                        break;
                    case "Dirty":
                        using (var clientDb = apidb.Client(clientId_)) {
                            // UpdateAsync returns false when no row was updated, which is reported
                            // as error code 4.
                            if (!await clientDb.UpdateAsync(vi_)) {
                                resp.Values.Add(new SaveUpdateError { ErrorCode = 4, FieldName = "", ErrorText = $"Failed to Update VisitInsurance"});
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                            vi_.recordstatus = "Existing";
                        }
                        break;
                }
                return new ApiResponse<InsertOrUpdateResp>(resp);
            }catch(Exception) {
                return Api.UnableToFetchData<InsertOrUpdateResp>();
            }
        }
        /// <summary>
        /// Selects a patient's visits and sorts on at most the first sort descriptor. Paging is
        /// left to QueryAsync_WithRowCount, which receives the whole request model. The request's
        /// Skip is echoed back in the response.
        /// </summary>
        public async Task<PagedResponse<VisitViewModel>> PagedGetVisitsForPatient(string clientId_, string patientId_, VisitListReqModel model_) {
            var param = new DynamicParameters();
            param.Add("@patientId", patientId_);
            StringBuilder sb = new StringBuilder(@"
SELECT * FROM visit WHERE patientid = @patientId
");
            if (model_.Sorted?.Length > 0) {
                var sorted = model_.Sorted[0];
                // Only names that VisitSortColumn maps to a column are sorted on, so client text
                // never reaches the ORDER BY directly; an unknown name leaves the result unsorted.
                var columnName = VisitSortColumn(sorted.Name);
                if (columnName != null) {
                    // "descending" gives DESC; "ascending", null or any other text such as "desc"
                    // gives ASC.
                    var direction = sorted.Direction switch {
                        "ascending" => "ASC",
                        "descending" => "DESC",
                        _ => "ASC"
                    };
                    sb.AppendLine($"ORDER BY {columnName} {direction}");
                }
            }

            using (var clientDb = apidb.Client(clientId_)) {
                (var count, IEnumerable<Visit> result) = await clientDb.QueryAsync_WithRowCount<Visit>(sb, param, model: model_);

                return new PagedResponse<VisitViewModel> {
                    Result = result.Select(r => { return r.ToViewModel(); }).ToArray(),
                    Count = count,
                    Skip = model_.Skip
                };
            }
        }
        /// <summary>
        /// Loads one visit with its insurance row attached. Because of the INNER JOIN, a visit with
        /// no visitinsurance row returns no result at all. Count is always 1 and Skip always 0,
        /// whatever the number of rows.
        /// </summary>
        public async Task<PagedResponse<VisitViewModel>> PagedGetVisitWithInsuranceByPk(string clientId_, string visitPk_) {
            using (var clientDb = apidb.Client(clientId_)) {
                var param = new DynamicParameters();
                param.Add("@visitPk", visitPk_);
                StringBuilder sb = new StringBuilder(@"
SELECT v.*, ':', vi.*
FROM visit v
INNER JOIN visitinsurance vi
    ON v.idx = vi.visit
WHERE v.idx = @visitPk;
");
                // The literal ':' column marks where the visit columns end. splitOn uses it to
                // start mapping VisitInsurance columns, and the lambda attaches each insurance row
                // to its visit.
                IEnumerable<Visit> result = await clientDb.QueryAsync<Visit, VisitInsurance, Visit>(sb.ToString(), (v, vi) => {
                    v.VisitInsurance = vi;
                    return v;
                }, param, splitOn: ":");

                return new PagedResponse<VisitViewModel> {
                    Result = result.Select(r => { return r.ToViewModel(); }).ToArray(),
                    Count = 1,
                    Skip = 0
                };
            }
        }
        /// <summary>
        /// Matches on the visitid column, not idx, and returns null when nothing matches. With
        /// idOnly_ true, only visitid is selected, so every other property of the returned Visit
        /// keeps its default.
        /// </summary>
        public async Task<Visit> GetVisitById(string clientId_, string model_, bool idOnly_ = false) {
            using (var clientDb = apidb.Client(clientId_)) {
                return await clientDb.QueryFirstOrDefaultAsync<Visit>($"SELECT {(idOnly_ ? "visitid" : "*")} FROM visit WHERE visitid = @visitId", new { visitId = model_ });
            }
        }
        /// <summary>
        /// Saves a visit and then its dependants in order: the visit first, then its insurance,
        /// then each sample. The insurance and samples are only attempted after the visit save
        /// succeeds. Error codes 3 and 4 mean the visit insert or update failed. Errors from the
        /// insurance or sample calls are copied into this response and returned at once. Any
        /// exception returns Api.UnableToFetchData.
        /// </summary>
        public async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdateVisit(string clientId_, Visit visit_) {
            try {
                InsertOrUpdateResp resp = new InsertOrUpdateResp();
                switch (visit_.recordstatus) {
                    case "New":
                        // The visit number is claimed before the insert, so the inserted row and
                        // each sample's visit_rn carry the same Visitid.
                        if (visit_.Visitid.IsEmptyOrAutoRn()) { visit_.Visitid = ClaimNextVrn(); }
                        if (await apidb.ClientTransaction(clientId_, async (db, txn, ct) => {
                            visit_.Idx = (int) await db.InsertAsync(visit_, trans: txn);
                        }) != null) {
                            resp.Values.Add(new SaveUpdateError { ErrorCode = 3, FieldName = "", ErrorText = $"Failed to Insert Visit" });
                            return new ApiResponse<InsertOrUpdateResp>(resp);
                        }
                        visit_.recordstatus = "Existing";
                        // This must follow the insert, because Idx is only known once InsertAsync
                        // returns. The insurance's own recordstatus then decides whether it is
                        // inserted or updated.
                        visit_.VisitInsurance.visit = visit_.Idx;
                        ApiResponse<InsertOrUpdateResp> insuranceResp = await InsertOrUpdateVisitInsurance(clientId_, visit_.VisitInsurance);
                        if (insuranceResp.Data.Values.Count > 0) {
                            resp.Values.AddRange(insuranceResp.Data.Values);
                            return new ApiResponse<InsertOrUpdateResp>(resp);
                        }
                        // Each sample is stamped with the patient and visit identifiers before it
                        // is saved. If one sample fails, the method returns and the samples after
                        // it are not attempted.
                        foreach (var item in visit_.Samples) { item.Patient_id = visit_.Patientid; item.patient_mrn = visit_.Patient_mrn; item.Visit_id = visit_.Idx; item.visit_rn = visit_.Visitid; ApiResponse<InsertOrUpdateResp> sampleResp = await InsertOrUpdateSample(clientId_, item);
                            if (sampleResp.Data.Values.Count > 0) {
                                resp.Values.AddRange(sampleResp.Data.Values);
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                        }
                        break;
                    case "Dirty":
                        using (var clientDb = apidb.Client(clientId_)) {
                            if (!await clientDb.UpdateAsync(visit_)) {
                                resp.Values.Add(new SaveUpdateError { ErrorCode = 4, FieldName = "", ErrorText = $"Failed to Update Visit" });
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                            visit_.recordstatus = "Existing";
                            // On the update path Idx already holds the key, so the insurance is
                            // relinked to the same visit.
                            visit_.VisitInsurance.visit = visit_.Idx;
                            ApiResponse<InsertOrUpdateResp> updatedInsuranceResp = await InsertOrUpdateVisitInsurance(clientId_, visit_.VisitInsurance);
                            if (updatedInsuranceResp.Data.Values.Count > 0) {
                                resp.Values.AddRange(updatedInsuranceResp.Data.Values);
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                            foreach (var item in visit_.Samples) { item.Patient_id = visit_.Patientid; item.patient_mrn = visit_.Patient_mrn; item.Visit_id = visit_.Idx; item.visit_rn = visit_.Visitid; ApiResponse<InsertOrUpdateResp> sampleResp = await InsertOrUpdateSample(clientId_, item);
                                if (sampleResp.Data.Values.Count > 0) {
                                    resp.Values.AddRange(sampleResp.Data.Values);
                                    return new ApiResponse<InsertOrUpdateResp>(resp);
                                }
                            }
                        }
                        break;
                }
                return new ApiResponse<InsertOrUpdateResp>(resp);
            }catch(Exception) {
                return Api.UnableToFetchData<InsertOrUpdateResp>();
            }
        }

        /// <summary>
        /// Reads the param rows in module 'units_weight', aliasing name to Code and value to Value
        /// so Dapper can fill WeightUnits.
        /// </summary>
        public async Task<List<WeightUnits>> GetWeightUnits(string clientId_) {
            var query = @"
SELECT p.name AS Code, p.value AS Value
FROM param p
WHERE p.module_name = 'units_weight'";
            using (var clientDb = apidb.Client(clientId_)) {
                return (await clientDb.QueryAsync<WeightUnits>(query)).ToList();
            }
        }

        public async Task<string> GetLorvolixBaseUrl() {
            using (MySqlConnection xlab = apidb.xLab) { 
                var query = @"SELECT * FROM xdataserver WHERE xds_name = 'LORVOLIX-API'";
                xDataServerDto xres = await xlab.QueryFirstOrDefaultAsync<xDataServerDto>(query);

                // A missing LORVOLIX-API row gives an empty string rather than an error, so callers
                // must check before building requests.
                if (xres == null) { return string.Empty; }

                return $"https://{xres.xds_ip}:{xres.xds_port}/api/lorvolix/";
            }
        }

        /// <summary>
        /// Encrypts the current UTC time string with a key from CreateLorvolixTokenKey. The
        /// resulting token is recorded in the client's lorvolix_tokens table before it is returned.
        /// </summary>
        public async Task<string> GenerateLorvolixAuthToken(string clientId_) {
            string token_ = Rijndael.Encrypt(DateTime.UtcNow.ToString(), CreateLorvolixTokenKey());
            using (MySqlConnection clientDb = apidb.Client(clientId_)) {
                var query = "INSERT INTO lorvolix_tokens (`token`) VALUES (@token);";
                await clientDb.ExecuteAsync(query, new { token = token_ });
                return token_;
            }
        }

        /// <summary>
        /// Fills 32 bytes from the cryptographic random generator and returns them as Base64, a
        /// 44-character string.
        /// </summary>
        private static string CreateLorvolixTokenKey() {
            var bytes = new byte[32];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) {
                rng.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Loads every lookup list once and shares the same list instances across all the mapping
        /// steps. The steps run in order: patient, visit, visit insurance, sample, medications,
        /// then order. The first step that reports errors has its own response returned unchanged.
        /// If none does, an empty response is returned.
        /// </summary>
        public async Task<ApiResponse<InsertOrUpdateResp>> MapXlabToMaster(MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId_) {
            InsertOrUpdateResp resp = new InsertOrUpdateResp();
            var sysTests = await GetSysTests(clientId_);
            var sysIcds = await GetIcds(clientId_);
            var sysBillingTypes = await GetBillingTypes(clientId_);
            var sysMedications = await GetMedications(clientId_);
            var sysInsuranceCompanies = await GetInsuranceCompanies(clientId_);
            var sysPhysicians = await GetPhysiciansInternal(clientId_);
            var sysUsers = await GetUsersInternal(clientId_);
            var races = await GetRaces(clientId_);
            var xLabEthnicGroups = await GetXLabEthnicGroups();
            ApiResponse<InsertOrUpdateResp> sub_resp = await MapPatient(sysPhysicians, sysUsers, MpObj, xLabPatient, races, xLabEthnicGroups, clientId_);
            if (sub_resp.Data.Values.Count > 0) { return sub_resp; }

            sub_resp = await MapVisit(sysBillingTypes, MpObj, xLabPatient, clientId_);
            if (sub_resp.Data.Values.Count > 0) { return sub_resp; }

            sub_resp = await MapVisitInsurance(sysInsuranceCompanies, MpObj, xLabPatient, clientId_);
            if (sub_resp.Data.Values.Count > 0) { return sub_resp; }

            sub_resp = await MapSample(sysPhysicians, sysUsers, MpObj, xLabPatient, clientId_);
            if (sub_resp.Data.Values.Count > 0) { return sub_resp; }

            sub_resp = await MapMedications(sysMedications, MpObj, xLabPatient, clientId_);
            if (sub_resp.Data.Values.Count > 0) { return sub_resp; }

            sub_resp = await MapOrder(sysPhysicians, sysTests, sysIcds, sysUsers, MpObj, xLabPatient, clientId_);
            if (sub_resp.Data.Values.Count > 0) { return sub_resp; }
            return new ApiResponse<InsertOrUpdateResp>(resp);
        }
        /// <summary>
        /// Fills MpObj.Patient through ToWebPortalType, translating race idx to code and ethnic
        /// group e_idx to e_code. Either lookup gives null when no match exists. If the xLab
        /// patient has a primary physician, the physician is fetched from xLab. It is added through
        /// TryAddPhysician when needed, with a null result reported as error code 6. It is then
        /// ensured as a user through GetOrAddPhysicianAsUser.
        /// </summary>
        public async Task<ApiResponse<InsertOrUpdateResp>> MapPatient(List<PhysicianViewModel> sysPhysicians, List<UserViewModel> sysUsers, MasterPatientObject MpObj, PatientDtoType xLabPatient, List<Race> races_, List<XLabEthnicGroup> xLabEthnicGroups_, string clientId_) {
            InsertOrUpdateResp resp = new InsertOrUpdateResp();
            ApiResponse<InsertOrUpdateResp> subResp = xLabPatient.ToWebPortalType(MpObj.Patient,
                r => races_.FirstOrDefault(r1 => r1.idx == r)?.code,
                l => xLabEthnicGroups_.FirstOrDefault(r1 => r1.e_idx == l)?.e_code
                );
            if (subResp.Data.Values.Count > 0) { return subResp; }
            if (xLabPatient.pt_primaryphysician != null) {
                var physicians = await xLab_PhysicianAsync(xLabPatient.pt_primaryphysician.Value);
                var xphy = physicians.FirstOrDefault();
                if (xphy != null) {
                    if ((await TryAddPhysician(sysPhysicians, xphy, xLabPatient, clientId_)) == null) {
                        resp.Values.Add(new SaveUpdateError { ErrorCode = 6, FieldName = "", ErrorText = $"Failed to add Physician {xphy.doc_code}" });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }
                    // The physician is looked up in sysPhysicians by doc_code after
                    // TryAddPhysician, and that code is what GetOrAddPhysicianAsUser receives.
                    var phy = sysPhysicians.Find(p1 => p1.code == xphy.doc_code);
                    await GetOrAddPhysicianAsUser(sysUsers, phy.code, xLabPatient.pt_primaryphysician, clientId_);
                }
            }

            // An "Existing" patient becomes "Dirty" so a later save updates it; a "New" patient
            // keeps its status and is inserted.
            if (MpObj.Patient.recordstatus == "Existing") { MpObj.Patient.recordstatus = "Dirty"; }
            return new ApiResponse<InsertOrUpdateResp>(resp);
        }
    }
}
