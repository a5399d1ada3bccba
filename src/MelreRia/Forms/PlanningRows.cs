/*
 * Plain data rows for the planning view: a vehicle's reservation over a date range with the
 * client's name, and a vehicle maintenance intervention with its type.
 */
using System;
using System.Windows.Forms;

namespace MelreRia
{
    public class PlanResRow
    {
        public int Id { get; set; }
        public int VehiculeId { get; set; }
        public DateTime DateDebut { get; set; }
        public DateTime DateFin { get; set; }
        public string ClientNom { get; set; }
    }

    public class PlanMaintRow
    {
        public int VehiculeId { get; set; }
        public DateTime DateIntervention { get; set; }
        public string Type { get; set; }
    }
}
