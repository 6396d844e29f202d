/*
 * Runs a stored procedure for a caller. The request's ApiKey and SP are copied into a
 * RequestParameterClass and validated, and GetResults executes the procedure with the supplied
 * values only when validation reports OK. The response always carries the Message pair and carries
 * Results only on success.
 */
using Json_API_TelviRen.Helper;
using Json_API_TelviRen.Models;
using System.Data.SqlClient;
using System.Web.Http;

namespace Json_API_TelviRen.Controllers
{
    public class ExecuteController : ApiController
    {
        public ReturnResultClass Post([FromBody]RequestResultParameterClass obj)
        {
            ParametersDBHelper objDB = new ParametersDBHelper();
            RequestParameterClass objRequestParameterClass = new RequestParameterClass();
            ReturnResultClass objReturn = new ReturnResultClass();
            objRequestParameterClass.ApiKey = obj?.ApiKey;
            objRequestParameterClass.SP = obj?.SP;
            // A null body is passed on as null, so ValidateKey reports the null-object error
            // rather than a missing key.
            StoredProcedure objStoredProcedure = objDB.ValidateKey(obj == null ? null : objRequestParameterClass);

            if (objStoredProcedure.Message[0] == "OK")
            {
                objStoredProcedure = objDB.GetResults(objStoredProcedure, obj);
                objReturn.Results = objStoredProcedure.ResultTable;
            }
            objReturn.Message = objStoredProcedure.Message;
            return objReturn;
        }
    }
}
