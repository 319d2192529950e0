// Plain stand-in for the xLab LIS's requisition renderer and label printer (the Requisition.rpt
// report is not read): a minimal one-page PDF and ZPL label text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using xLab.Common;
using xLab.Enums;

namespace xLab.Requisition
{
    public static class Render
    {
        /// <summary>A one-page PDF listing the client, patient, sample and ordered tests.</summary>
        public static Stream RenderRequisition(string clientId, string reportPath, PatientDto patient)
        {
            var lines = new List<string> { "Requisition", "Client: " + clientId,
                $"Patient: {patient.pt_lname}, {patient.pt_fname}  MRN: {patient.pt_mrn}  DOB: {patient.pt_dob:MM/dd/yyyy}" };
            foreach (var visit in patient.Visits)
                foreach (var sample in visit.Samples)
                {
                    lines.Add($"Visit: {visit.v_id}  Sample: {sample.s_accno}");
                    lines.AddRange(sample.SampleOrders.Where(o => o.Status != eStatus.DELETED && o.o_status != "D").Select(o => "Test: " + o.ts_code));
                }
            return Pdf(lines);
        }

        public static Stream Debug() => RenderRequisition(string.Empty, string.Empty, new PatientDto());

        static Stream Pdf(List<string> lines)
        {
            string text = "BT /F1 12 Tf 50 740 Td 16 TL " + string.Concat(lines.Select(l =>
                "(" + l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T* ")) + "ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {Encoding.GetEncoding(28591).GetByteCount(text)} >>\nstream\n{text}\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return new MemoryStream(Encoding.GetEncoding(28591).GetBytes(pdf.ToString()));
        }
    }
}

namespace xLab.Labels
{
    public class Labels
    {
        readonly PatientDto m_patient;

        public Labels(PatientDto patient)
        {
            m_patient = patient;
        }

        /// <summary>One ZPL label per container holding ordered tests.</summary>
        public List<string> ZplLabelsOrderedOnly(eLabelCreateType type, out string error)
        {
            var sample = m_patient.Visits.SelectMany(v => v.Samples).FirstOrDefault();
            error = sample == null ? "Patient has no sample" : string.Empty;
            if (sample == null)
                return new List<string>();
            var orders = sample.SampleOrders.Where(o => o.Status != eStatus.DELETED && o.o_status != "D").ToList();
            return sample.containerList
                .Where(c => orders.Any(o => o.container == c))
                .Select(c => "^XA" +
                    $"^FO20,20^A0N,30,30^FD{m_patient.pt_lname}, {m_patient.pt_fname}^FS" +
                    $"^FO20,60^A0N,25,25^FDMRN: {m_patient.pt_mrn}^FS" +
                    $"^FO20,95^A0N,25,25^FDAcc: {sample.s_accno}^FS" +
                    $"^FO20,130^A0N,25,25^FD{c.cs_name}^FS" +
                    $"^FO20,165^A0N,25,25^FDColl: {c.cont_dtcollected:MM/dd/yyyy HH:mm} By: {c.cont_bycollected}^FS" +
                    $"^FO20,200^A0N,25,25^FD{string.Join(" ", orders.Where(o => o.container == c).Select(o => o.ts_code))}^FS" +
                    "^XZ")
                .ToList();
        }
    }
}
