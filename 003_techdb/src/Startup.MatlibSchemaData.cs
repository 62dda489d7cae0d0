/*
 * Builds a flat list of MatlibSchema rows by walking every operation number, class and material
 * known to a dynamic matlib object and recording each tool name it reports. Class indices,
 * material indices and material names are first cached in 1-based arrays. Then, for each operation
 * from 1 to GetMaxOpCount(), a COUNT query against CWMESOperationMap decides whether that
 * operation is enumerated at all. A second pass repeats the same walk against
 * TurnCWMESOperationMap and puts its count in the last constructor argument instead of the
 * second-to-last. When a matlib call throws, the object is fetched again and the call is retried
 * once.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace techdb
{
    public partial class Startup
    {
        // #######################################################################################
        // matlib 스키마 생성
        // #######################################################################################
        private List<MatlibSchema> GetMatlibSchemaData()
        {
            // flag is passed by reference to every GetMatlibObject call, including the retries
            // below, so any value that method writes into it carries over to the next call.
            bool flag = false;
            dynamic matlibObject = GetMatlibObject(ref flag);
            // maxOp bounds the operation numbers queried in both passes; if it is zero or less,
            // neither pass runs and an empty list is returned.
            int maxOp = GetMaxOpCount();
            string sqlQuery = string.Empty;
            List<MatlibSchema> matlibSchemaList = new List<MatlibSchema>();

            int materialCount = (int)matlibObject.MaterialCount();
            int classCount = (int)matlibObject.ClassCount();
			// The arrays are sized count+1 so that slot 0 stays unused and positions match the
			// 1-based numbers the loops use; with classCount 3, slots 1 to 3 are filled.
			int[] classIndex = new int[classCount +1];
			int[] materialIndex = new int[materialCount +1];
            string[] materialName = new string[materialCount +1];
            string materialName2;
            int classIndex_e;
            // Each class position is turned into the index that ToolCount and ToolName expect,
            // going through ClassName then ClassIndex. Doing this once here keeps those lookups
            // out of the nested loops below.
            for (int classNumber = 1; classNumber <= classCount; classNumber++)
            { 
                string className = matlibObject.ClassName(classNumber);
                classIndex_e = matlibObject.ClassIndex(className);
                classIndex[classNumber] = classIndex_e;
            }
            // Material positions are resolved the same way; the name is cached as well because
            // every schema row carries it.
            for (int materialNumber = 1; materialNumber <= materialCount; materialNumber++)
            {
                materialName2 = "";
                materialName2 = matlibObject.MaterialName(materialNumber);

                materialName[materialNumber] = materialName2;
                int materialIndex_e = matlibObject.MaterialIndex(materialName2);
                materialIndex[materialNumber] = materialIndex_e;
            }

			string connectionString = GetConnectionString();
            ConnectionFactory connectionFactory = new ConnectionFactory();
            // connection is declared outside the using header because it is passed by ref below,
            // and a variable declared in the header would be read-only.
            dynamic connection = null;
            using (connection = connectionFactory.GetConnection(connectionString))
            {
                connection.Open();

                ConnectionType connectionType;
                // The detected provider kind is handed to GetDbCommand so that the command object
                // matches the open connection.
                if (Utils.IsSQLiteDatabase(ref connection))
                    connectionType = ConnectionType.SQLiteType;
                else
                    connectionType = ConnectionType.OleDBType;
                // outerTransaction is declared outside the using for the same ref reason, and the
                // variable is reused for the second transaction.
                dynamic outerTransaction = null;
                using (outerTransaction = connection.BeginTransaction())
                {
                    dynamic cmd = ConnectionFactory.GetDbCommand(ref connection, ref outerTransaction, connectionType);
                    using (cmd)
                    {
                        cmd.Connection = connection;

                        // Matlib Object 갚을 사용해서 Schema를 Matlib에서 불러와서 Matlib Launcher 스키마와 일치화 하는 과정
                        // #######################################################################################
                        for (int i = 1; i <= maxOp; i++)
                        {
                            // Only an integer is concatenated into the query text, and the same
                            // command object is reused for every operation.
                            sqlQuery = "SELECT COUNT(*) FROM CWMESOperationMap WHERE MESOperID="+ i.ToString();
                            cmd.CommandText = sqlQuery;
                            int opMapCount = (int)(cmd.ExecuteScalar());

                            // Connection Count 값이 없으면 SST 에는 Default 가능성 높아서, 데이터가 없을 경우 날리는 이유
                            if (opMapCount > 0)
                            {
                                // For an operation that has map entries, every class is paired
                                // with every material, so the rows added for it equal the sum of
                                // ToolCount over all those pairs.
                                for (int class1 = 1; class1 <= classCount; class1++)
                                {
                                    classIndex_e = classIndex[class1];
                                    for (int material = 1; material <= materialCount; material++)
                                    {
                                        materialName2 = "";
                                        materialName2 = materialName[material];
                                        // tmcPriorityCount is 1 for every row built here.
                                        int tmcPriorityCount = 1;
                                        int tool_count = 0;
                                        int materialIndex_e = materialIndex[material];

                                        try
                                        {
                                            // If the retry in the catch also throws, the exception
                                            // leaves the method, and the command, transaction and
                                            // connection are disposed without a commit.
                                            tool_count = matlibObject.ToolCount(materialIndex_e, classIndex_e, i);
                                        }
                                        catch (Exception)
                                        {
                                            matlibObject = GetMatlibObject(ref flag);
                                            tool_count = matlibObject.ToolCount(materialIndex_e, classIndex_e, i);
                                        }
                                        // A tool_count of zero or less adds no rows for this class
                                        // and material pair.
                                        for (int tool = 1; tool <= tool_count; tool++)
                                        {
                                            string toolName = "";
                                            try
                                            {
                                                toolName = matlibObject.ToolName(materialIndex_e, classIndex_e, i, tool);
                                                // For example, with operation 2, opMapCount 4 and
                                                // tool_count 3, three rows are added; each holds
                                                // tool_count 3, has 4 in the eighth argument and 0
                                                // in the ninth.
                                                matlibSchemaList.Add(new MatlibSchema(i, classIndex_e, materialIndex_e, materialName2, tmcPriorityCount, tool_count, toolName, opMapCount, 0));
                                            }
                                            catch (Exception)
                                            {
                                                // After a failure the same tool position is read
                                                // again from the fresh object, so each tool adds at
                                                // most one row.
                                                matlibObject = GetMatlibObject(ref flag);
                                                toolName = matlibObject.ToolName(materialIndex_e, classIndex_e, i, tool);
                                                matlibSchemaList.Add(new MatlibSchema(i, classIndex_e, materialIndex_e, materialName2, tmcPriorityCount, tool_count, toolName, opMapCount, 0));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The transaction wraps only the COUNT reads of this pass; committing closes
                    // it before the turn pass opens a new one.
                    outerTransaction.Commit();
                }

                // #######################################################################################
                // Turn 장비 스키마 만들기.
                // #######################################################################################
                using (outerTransaction = connection.BeginTransaction())
                { 
                    // The turn pass builds its own command bound to the new transaction, because
                    // the first command was disposed with its using block.
                    dynamic cmd = ConnectionFactory.GetDbCommand(ref connection, ref outerTransaction, connectionType);
                    using (cmd)
                    {
                        cmd.Connection = connection;
                        for (int i = 1; i <= maxOp; i++)
                        {
                            // The turn map table is counted per operation; an operation may appear
                            // in both passes and then yields two sets of rows.
                            sqlQuery = "SELECT COUNT(*) FROM TurnCWMESOperationMap WHERE MESOperID=" + i.ToString();
                            cmd.CommandText = sqlQuery;
                            int opMapCount = (int)(cmd.ExecuteScalar());

                            // Connection Count 값이 없으면 SST 에는 Default 가능성 높아서, 데이터가 없을 경우 날리는 이유
                            if (opMapCount > 0)
                            {
                                for (int class1 = 1; class1 <= classCount; class1++)
                                {
                                    classIndex_e = classIndex[class1];
                                    for (int material = 1; material <= materialCount; material++)
                                    {
                                        materialName2 = "";
                                        materialName2 = materialName[material];
                                        int tmcPriorityCount = 1;
                                        int tool_count = 0;
                                        int materialIndex_e = materialIndex[material];

                                        try
                                        {
                                            tool_count = matlibObject.ToolCount(materialIndex_e, classIndex_e, i);
                                        }
                                        catch (Exception)
                                        {
                                            matlibObject = GetMatlibObject(ref flag);
                                            tool_count = matlibObject.ToolCount(materialIndex_e, classIndex_e, i);
                                        }
                                        for (int tool = 1; tool <= tool_count; tool++)
                                        {
                                            string toolName = "";
                                            try
                                            {
                                                toolName = matlibObject.ToolName(materialIndex_e, classIndex_e, i, tool);
                                                // Here the count goes into the last argument and 0
                                                // into the eighth, the reverse of the first pass, so
                                                // each row shows which map table it came from.
                                                matlibSchemaList.Add(new MatlibSchema(i, classIndex_e, materialIndex_e, materialName2, tmcPriorityCount, tool_count, toolName, 0, opMapCount));
                                            }
                                            catch (Exception)
                                            {
                                                matlibObject = GetMatlibObject(ref flag);
                                                toolName = matlibObject.ToolName(materialIndex_e, classIndex_e, i, tool);
                                                matlibSchemaList.Add(new MatlibSchema(i, classIndex_e, materialIndex_e, materialName2, tmcPriorityCount, tool_count, toolName, 0, opMapCount));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // After this commit the connection is disposed when its using block ends.
                    outerTransaction.Commit();
                }
            }
            Console.WriteLine("created Turn Schema");
            // The list holds first-pass rows followed by turn-pass rows, each ordered by
            // operation, then class, material and tool.
            return matlibSchemaList;
        }
    }
}
