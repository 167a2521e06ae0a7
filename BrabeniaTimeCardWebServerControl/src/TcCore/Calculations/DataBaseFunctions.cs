using System;
using System.Linq;
using System.Threading.Tasks;
using Brabenia.TimeCard.EntityFramework;
using NLog;

namespace TcCore.Calculations
{
    /// <summary>
    /// The recalculation of all daily balances. Its state is the setting named by
    /// viewSettingsKeyname.CalculationCurrentlyRunning: BooleanValue while it runs, StringValue
    /// "persons done|persons in all", TimestampValue its start; IntValue 1 asks it to stop.
    /// </summary>
    public static class DataBaseFunctions
    {
        private static readonly Logger log = LogManager.GetLogger(nameof(DataBaseFunctions));
        private static readonly object startSync = new object();

        /// <summary>
        /// Whether the recalculation of all balances is running.
        /// </summary>
        public static bool IsCalculationRunning(Brabenia.TimeCard.Core.Application app)
        {
            using (var ctx = new TIMECARDEntities(app.ConnectionString))
            {
                return State(ctx)?.BooleanValue == true;
            }
        }

        /// <summary>
        /// Starts the recalculation of the daily balances of every employee, from the recording begin
        /// to the days after today the balances are kept for (KeyBalanceFuture, 30 when not set),
        /// and returns; it runs on, person by person, until done or asked to stop.
        /// </summary>
        public static void RecalculateDailyBalancesAsync(Brabenia.TimeCard.Core.Application app, bool onlyChanged)
        {
            string connectionString = app.ConnectionString;
            lock (startSync)
            {
                using (var ctx = new TIMECARDEntities(connectionString))
                {
                    var state = State(ctx);
                    if (state == null)
                    {
                        state = new tblSETTINGS { Key = ctx.viewSettingsKeyname.Select(t => t.CalculationCurrentlyRunning).First() };
                        ctx.tblSETTINGS.Add(state);
                    }
                    if (state.BooleanValue == true)
                        throw new CalculationCurrentlyRunningException();
                    int persons = ctx.tblEMPLOYEE.Count();
                    state.BooleanValue = true;
                    state.IntValue = 0;
                    state.StringValue = "0|" + persons;
                    state.TimestampValue = DateTime.Now;
                    ctx.SaveChanges();
                }
            }
            Task.Run(() => Recalculate(connectionString, onlyChanged));
        }

        private static void Recalculate(string connectionString, bool onlyChanged)
        {
            try
            {
                using (var ctx = new TIMECARDEntities(connectionString))
                {
                    string key = ctx.viewSettingsKeyname.Select(t => t.KeyBalanceFuture).First();
                    int future = ctx.tblSETTINGS.Where(t => t.Key == key).Select(t => t.IntValue).FirstOrDefault() ?? 30;
                    var employees = ctx.tblEMPLOYEE.OrderBy(t => t.refPerson).Select(t => new { t.refPerson, t.RecordingBegin }).ToList();
                    for (int i = 0; i < employees.Count; i++)
                    {
                        var state = State(ctx);
                        ctx.Entry(state).Reload();
                        if (state.IntValue == 1)
                            break;
                        ctx.uspCalculateDailyBalance(employees[i].refPerson, employees[i].RecordingBegin, DateTime.Today.AddDays(future), onlyChanged);
                        state.StringValue = (i + 1) + "|" + employees.Count;
                        ctx.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Fatal(ex, "Recalculation of all balances failed");
            }
            finally
            {
                using (var ctx = new TIMECARDEntities(connectionString))
                {
                    var state = State(ctx);
                    state.BooleanValue = false;
                    state.IntValue = 0;
                    ctx.SaveChanges();
                }
            }
        }

        private static tblSETTINGS State(TIMECARDEntities ctx)
        {
            string key = ctx.viewSettingsKeyname.Select(t => t.CalculationCurrentlyRunning).First();
            return ctx.tblSETTINGS.FirstOrDefault(t => t.Key == key);
        }
    }
}
