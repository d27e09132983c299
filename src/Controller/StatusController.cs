/*
 * Serves GET requests at api/v1/Status and returns the injected shared IServicesState instance as
 * the response body.
 */
using jalmevio.Data;
using Microsoft.AspNetCore.Mvc;

namespace jalmevio.Controller
{
    [ApiController]
    [Route("api/v1/[controller]")]
    public class StatusController : ControllerBase
    {
        private IServicesState _servicesState;

        public StatusController(IServicesState servicesState)
        {
            _servicesState = servicesState;
        }

        [HttpGet]
        public IServicesState Get()
        {
            return _servicesState;
        }

    }
}
