/*
 * Reads the open listings once and finishes those whose period has passed: status 1 after its
 * start date, status 2 after its end date. Only status-2 listings also release their employee.
 */
using System;
using System.Collections.Generic;

namespace SluzbyAplikaci.ALSADEX
{
    class Sluzba
    {
        public static void KontrolaInzeratu()
        {
            string IDs = "";
            string ZamIDs = "";
            foreach(var v in Models.Inzerat.SelectInzeraty()){
                if(v.status==1)//plánované odhlášení
                {
                    // Both checks compare against today at midnight, so a date equal to today is
                    // not picked up until the next day's run.
                    if(v.datumOd<DateTime.Now.Date)//datum zaháj. < now
                    {
                        IDs += v.id.ToString() + ",";
                    }
                }
                else if (v.status==2)//dočasné přihlášení
                {
                    if (v.datumDo < DateTime.Now.Date)//datum uk <now
                    {
                        IDs += v.id.ToString() + ",";
                        ZamIDs += v.idZam.ToString() + ",";
                    }
                }
            }
            if (IDs != "")
            {
                // Drops the trailing comma, turning "3,7," into "3,7", which VytvoritPrikaz needs.
                IDs = IDs.Remove(IDs.Length - 1, 1);
                Models.Inzerat.UpdateUkonceno(IDs);

            }
            if (ZamIDs != "")
            {
                ZamIDs = ZamIDs.Remove(ZamIDs.Length - 1, 1);
                Models.Inzerat.UpdateZam(ZamIDs);
            }
        }
    }
}
