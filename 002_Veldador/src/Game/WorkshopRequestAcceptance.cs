/*
 * Accepts the repeatable commission-book offers one at a time by sending each one through the
 * supplied send callback. Offers filters the catalog down to one acceptable, unblocked entry per
 * chain. Run fixes the list of chain ids at the start, then re-reads the catalog before each send,
 * so an offer that has gone away is counted as skipped. The loop stops on a refused or failed
 * response, when canContinue returns false, or on an exception, and the counts gathered so far are
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Veldador.Game {
    /// <summary>Accepts every visible directly-ready workshop request through the normal command path.</summary>
    public static class WorkshopRequestAcceptance {
        public sealed class Result { public int Accepted,Skipped; public string Stopped; }
        /// <summary>
        /// An entry passes when it is an offer with a step, its chain is repeatable, not abandoned
        /// and has an id, and neither blocker field is set. Grouping keeps the first entry per
        /// chain id.
        /// </summary>
        public static List<NpcQuestEntries.Entry> Offers(JObject catalog)=>
            NpcQuestEntries.For(catalog??new JObject(),"commission-book")
                .Where(e=>e.Offer&&e.Step!=null&&(bool?)e.Chain["repeatable"]==true&&
                    (bool?)(e.Chain["progress"] as JObject)?["abandoned"]!=true &&
                    !string.IsNullOrEmpty((string)e.Chain["id"]) &&
                    string.IsNullOrEmpty((string)e.Step["objectiveBlocker"]) &&
                    string.IsNullOrEmpty((string)e.Step["blocker"]))
                .GroupBy(e=>(string)e.Chain["id"])
                .Select(g=>g.First()).ToList();

        public static async Task<Result> Run(Func<JObject> catalog,Func<bool> canContinue,
            Func<JObject,Task<JObject>> send,Func<string> failure,Action<int,int> progress) {
            var ids=Offers(catalog()).Select(e=>(string)e.Chain["id"]).ToArray();
            var result=new Result();
            try {
                for(int i=0;i<ids.Length;i++) {
                    if(!canContinue()) { result.Stopped="Return to the book to accept the remaining requests."; break; }
                    // The catalog is read again each time because an earlier acceptance can change
                    // which offers remain.
                    var entry=Offers(catalog()).FirstOrDefault(e=>(string)e.Chain["id"]==ids[i]);
                    if(entry==null) { result.Skipped++; continue; }
                    // Progress is reported before the send with a one-based position, such as 2 of
                    // 5.
                    progress(i+1,ids.Length);
                    // Entries marked Restart send "restart" and all others send "accept".
                    var response=await send(NpcQuestCommand.Create(entry,entry.Restart?"restart":"accept",""));
                    // Only a null response or an explicit claimed false stops the loop. A response
                    // without claimed counts as accepted.
                    if(response==null||(bool?)response["claimed"]==false) {
                        result.Stopped=failure()??"The server did not confirm acceptance. Refresh before retrying."; break;
                    }
                    result.Accepted++;
                }
            } catch(Exception error) { result.Stopped=error.Message; }
            return result;
        }
    }
}
