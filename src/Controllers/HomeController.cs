/*
 * Fixed sample endpoints. The GET actions and SaveEmployee return constant strings whatever their
 * arguments, Post echoes the posted model with FullName derived from Name, and Put and Delete do
 * nothing.
 */
using Json_API_TelviRen.Models;
using System.Collections.Generic;
using System.Web.Http;

namespace Json_API_TelviRen.Controllers
{
    public class HomeController : ApiController
    {
        [HttpPost]
        public string[] SaveEmployee(string a)
        {
            return new string[] { "val 1", "val 2", "val 3" };
        }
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

        public CustomModel Post([FromBody]CustomModel model)
        {
            // For Name "A" the returned FullName is "A is my name".
            model.FullName = model.Name + " is my name";
            return model;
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
