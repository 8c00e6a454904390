/*
 * Answers GET on api/test with the same fixed list of ten strings on every call.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace Ecommerce.Live.Assistant.WebApi
{
    [ApiController]
    [Route("api/[controller]")]
    public class TestController : ControllerBase
    {
        [HttpGet]
        public IEnumerable<string> Get()
        {
            return new[] { "Freezing", "Bracing", "Chilly", "Cool", "Mild", "Warm", "Balmy", "Hot", "Sweltering", "Scorching" };
        }
    }
}
