// Example: the web portal's part of a refresh. For a patient already in a client's portal
// database, reads the xLab patient and the portal master patient, maps the first onto the second
// and saves the visit. Usage: RefreshExample <client id> <MRN> <visit id> <accession number> <portal sample id>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json.Linq;
using WebPortal.Services;
using WebPortal.Types;

static class Program
{
    /// <summary>
    /// Returns 2 when the argument count is not five, 1 when a lookup or the save fails, and 0
    /// after printing the saved visit with its insurance, samples, orders and medications.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.WriteLine("Usage: RefreshExample <client id> <MRN> <visit id> <accession number> <portal sample id>");
            return 2;
        }
        string clientId = args[0], mrn = args[1], visitId = args[2], accno = args[3];
        // Settings come from appsettings.json next to the executable; its ApiDb section becomes
        // the connection map that ApiDatabase looks up by the keys portal, xlab and client_prefix.
        var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json")));
        SqlMapper.AddTypeHandler(new TypeHandler_Permissions());
        // The ApiService constructor keeps only the database, so no logger factory is needed here.
        var api = new ApiService(new ApiDatabase(settings["ApiDb"].ToObject<Dictionary<string, ApiDbConfiguration>>()), null);

        var xSample = await api.xLab_ReadSample(accno);
        // The same dto, carrying the xLab sample's s_id as Sid, goes to both the xLab patient read
        // and the mapping step.
        var dto = JToken.FromObject(new { clientId, PatientMrn = mrn, VisitId = visitId, Sid = xSample.s_id, Accno = accno });
        var xPatient = await api.xLab_ReadMasterPatient(dto);
        var portalVisit = await api.GetVisitById(clientId, visitId);
        // A null pt_mrn counts as no xLab patient; either miss ends the run with code 1 before the
        // portal patient is read.
        if (xPatient.pt_mrn == null || portalVisit == null)
        {
            Console.WriteLine("Patient, visit or sample not found in xLab or the portal");
            return 1;
        }
        // The fifth argument goes through int.Parse, so a non-numeric portal sample id throws
        // FormatException instead of returning a code.
        var portal = await api.xLab_ReadMasterPatient(clientId, portalVisit.Patientid, portalVisit.Idx, int.Parse(args[4]));
        if (portal.Error != null)
        {
            Console.WriteLine(portal.Error.Message);
            return 1;
        }
        var master = portal.Data.MasterPatientObject;
        var mapped = await api.xLab_UpdatewpPatientFromxLab(dto, xPatient, master);
        // Only the first visit of the master patient is saved and printed, so the master must hold
        // at least one visit.
        var visit = master.Patient.Visits[0];
        // Mapping errors skip the save and become the result as they are; otherwise
        // InsertOrUpdateVisit writes the visit. Example: two mapping errors are printed joined by
        // "; ".
        var saved = mapped.Data.Values.Count > 0 ? mapped : await api.InsertOrUpdateVisit(clientId, visit);
        if (saved.Error != null || saved.Data.Values.Count > 0)
        {
            Console.WriteLine("Not saved: " + (saved.Error?.Message ?? string.Join("; ", saved.Data.Values.Select(e => e.ErrorText))));
            return 1;
        }
        Console.WriteLine($"Visit {visit.Visitid} (idx {visit.Idx}): billing {visit.BillingCode}, height {visit.Height}, weight {visit.Weight}, room {visit.Room}");
        Console.WriteLine($"Insurance: primary {visit.VisitInsurance.pinsid} ({visit.VisitInsurance.prelationship}), secondary {visit.VisitInsurance.sinsid}");
        foreach (var sample in visit.Samples)
        {
            Console.WriteLine($"Sample {sample.Sample_id} (sid {sample.sid}): ordering provider {sample.Ordering_provider}, ordered by {sample.Orderedby}, collected by {sample.Collectedby}");
            foreach (var order in sample.Orders)
                Console.WriteLine($"  Order {order.TestCode} (id {order.order_id}): status {order.status}, ICDs {order.OrderIcds.Count}");
            foreach (var med in sample.Medications)
                Console.WriteLine($"  Medication {med.name}: {SampleMedication.ReturnAge(med.hrs, true)}");
        }
        return 0;
    }
}
