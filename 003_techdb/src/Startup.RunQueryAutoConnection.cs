using System;
using System.Threading.Tasks;
using Dynamic = System.Dynamic;
using System.Data.SQLite;
using System.Data;
using Wm = System.Windows.Forms;
using Newtonsoft.Json;

namespace techdb
{
    public partial class Startup
    {

        /// <summary>
        /// Выполняет запрос с автоматическим открытием соединения
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public async Task<object> RunQueryAutoConnection(dynamic args)
        {
            var cf = new ConnectionFactory();
            try
            {
                string cs = GetConnectionString();

                using (var cnn = cf.GetConnection(cs))
                {
                    await cnn.OpenAsync();

                    using (var adapter = cf.GetDataAdapter(args.query))
                    {
                        // Fetch the results.
                        var table = new DataTable();
                        adapter.Fill(table);

                        return JsonConvert.SerializeObject(table);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error (RunQueryAutoConnection): {ex.Message}");
            }
            return null;
        }


        /// <summary>
        /// Обновление (уменьшение) остатка выбранного материала на складе а счет указанного количества
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public async Task<object> CallUpdateStockMaterialAsync(dynamic args)
        {
            bool matlibReturn = false;
            dynamic matlibConn = GetMatlibObject(ref matlibReturn);
            // Если соединения с материалами не установлено
            if (matlibConn == null)
            {
                return new Status(StatusCode.FAILED, "sMatlibIsNotInstalled");
            }

            return await UpdateStockMaterialAsync(args);
        }
    }
}
