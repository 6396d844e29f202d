/*
 * Reports the parameter list of a stored procedure. Post validates the API key and SP name, then
 * reads the procedure's parameters from the catalog of the database whose connection string the
 * key selects. The GET, Put and Delete actions return constants or nothing.
 */
using Json_API_TelviRen.Helper;
using Json_API_TelviRen.Models;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;

namespace Json_API_TelviRen.Controllers
{
    public class ParametersController : ApiController
    {
        // GET api/<controller>
        public IEnumerable<string> Get()
        {
            return new string[] { "value1", "value2" };
        }

        // GET api/<controller>/5
        public string Get(int id)
        {
            return "value";
        }

        // POST api/<controller>
        public ReturnParameterClass Post([FromBody]RequestParameterClass obj)
        {
            ParametersDBHelper objDB = new ParametersDBHelper();
            ReturnParameterClass objReturn = new ReturnParameterClass();
            // A null body reaches ValidateKey as null and comes back with an Error message, so the
            // lookup below is skipped.
            StoredProcedure objStoredProcedure = objDB.ValidateKey(obj);
            if (objStoredProcedure.Message[0] == "OK")
            {
                // The lookup needs the ConnectionString and SP_Name that ValidateKey filled in,
                // and it overwrites Message, so the Message returned below reports the lookup
                // outcome rather than the validation.
                objStoredProcedure = objDB.GetStoredProcedureParameters(objStoredProcedure);
                objReturn.ParameterList = objStoredProcedure.ParameterList;
            }
            objReturn.Message = objStoredProcedure.Message;
            return objReturn;
        }

        // PUT api/<controller>/5
        public void Put(int id, [FromBody]string value)
        {
        }

        // DELETE api/<controller>/5
        public void Delete(int id)
        {
        }
    }
}
