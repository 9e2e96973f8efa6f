using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Security.Principal;
using System.Web.Security;
using System.Diagnostics;
using System.Data;

namespace AlveRex.BasicAuth
{
    /// <summary>
    /// BasicAuthModule provides support for subsites to HTTP Modules
    /// within an ASP.NET application.
    /// </summary>
    public class BasicAuthModule : IHttpModule
    {
        /// <summary>
        /// Creates a new instance of the BasicAuthModule class.
        /// </summary>
        public BasicAuthModule()
            : base()
        {
        }


        /// <summary>
        /// Cleans-up resources before the HTTP Module is destroyed.
        /// </summary>
        /// <remarks>
        /// This method is required by the IHttpModule interface.  The BasicAuthModule
        /// class has no resources that need cleaned-up.
        /// </remarks>
        public void Dispose()
        {
            // nothing to clean up
        }

        /// <summary>
        /// Wires-up authentication and end request handling.
        /// </summary>
        /// <param name="application">An HttpApplication object which allows access to application level variables.</param>
        public void Init(HttpApplication application)
        {
           
            // AuthenticateRequest is where Context.User must be set so that later authorization
            // sees the basic auth principal.
            application.AuthenticateRequest += new EventHandler(OnAuthenticateRequest);

            //wire up our end request event - fires at the end of applicationhttpmodule execution
            application.EndRequest += new EventHandler(OnEndRequest);
        }

      
        /// <summary>
        /// Executes on the AuthenticateRequest event of the HTTP Modules.
        /// </summary>
        /// <param name="source">An object that represents the event sender.</param>
        /// <param name="eventArgs">An EventArgs object that represents the event arguments.</param>
        public void OnAuthenticateRequest(object source, EventArgs eventArgs)
        {
            HttpApplication app = (HttpApplication)source;
            // Path is lowercased so the area checks in isBasicAuthArea match whatever casing the
            // client sends.
            string urlRequested = app.Request.Path.ToLower();  //checks are performed as lowercase
            string userAgent = app.Request.UserAgent; 

            //is the request a basicauth party?
            bool blnIsBasicAuthRequest = isBasicAuthArea(urlRequested, userAgent);
            // Requests outside the basic auth areas are left to the site's normal authentication
            // untouched.
            if (!blnIsBasicAuthRequest == true ) return;

            //get the authorization header from the request
            string authHeader = app.Request.Headers["Authorization"];

            //if there is no auth header send back error 
            if (authHeader == null || authHeader.Length == 0)
            {
                // A missing header is the usual first request from a client, and the 401 challenge
                // prompts it to send credentials.
                AccessDenied(app.Context);
            }
            else
            {
                //trim the header 
                authHeader = authHeader.Trim();

                //make sure there is an index for 'basic' prefix
                if (authHeader.IndexOf("Basic", 0) != 0)
                {
                    //incorrect basic authentication header
                    AccessDenied(app.Context);
                }
                else
                {

                    //convert the credentials to ASCII
                    byte[] credentials = Convert.FromBase64String(authHeader.Substring(6));
                    // Credentials are decoded as ASCII, so any byte above 127 becomes '?' and the
                    // name or password will then fail to match.
                    string decoded = new ASCIIEncoding().GetString(credentials);

                    //split the username/password at the first colon only
                    string[] userPass = decoded.Split(new char[] { ':' }, 2);
                    // A decoded value with no colon has no password part and is refused instead of
                    // being treated as a username with an empty password.
                    if (userPass.Length < 2)
                    {
                        AccessDenied(app.Context);
                        return;
                    }
                    // Only the first colon splits, so a password may itself contain colons;
                    // "bob:a:b" gives user "bob" and password "a:b".
                    string username = userPass[0];
                    string password = userPass[1];

                    //get the roles for the user is something we care about
                    string[] roles;

                    // Validate the Username and Password - regardless of the url they were passed for
                    if (AuthenticateUser(username, password, out roles) == true)
                    {
                        // Create a Generic IPrincipal with the data provided
                        app.Context.User =   new GenericPrincipal(new GenericIdentity(username, "Basic"), roles);
                    }
                    else
                    {
                        // Wrong credentials get the same 401 as a missing header, so the client
                        // can ask for them again.
                        AccessDenied(app.Context);
                    }
                }
            }
        }


        /// <summary>
        /// Is the URL being requested used for basic authentication support by subsites?
        /// </summary>
        /// <returns>bool</returns>
        private bool isBasicAuthArea(string urlRequested, string userAgent)
        {

            //blog clients for subsites - they support basic auth
            if (urlRequested.Contains("metaweblog.aspx") == true) return true;   

            //list web service clients identified by their user agent
            if (urlRequested.Contains("_vti_bin/lists.asmx") == true &&
                userAgent != null && userAgent.Contains("MS Web Services Client Protocol") == true) return true;   

            //list web service, support for outlook
            if (urlRequested.Contains("_vti_bin/lists.asmx") == true &&
                userAgent != null && userAgent.Contains("Office Outlook") == true) return true;  


            // Any path or user agent not listed keeps the site's default login behaviour.
            return false;   

        }

        /// <summary>
        /// Sets the WWW-Authenticate header to notify the client that the request requires
        /// authentication to continue.
        /// </summary>
        /// <param name="source">An object that represents the event sender.</param>
        /// <param name="eventArgs">An EventArgs object that represents the event arguments.</param>
        /// <remarks>
        /// If the Response.Status property is set to 401 (Unauthorized client access for URL),
        /// the module sets the WWW-Authenticate header in the response.
        /// </remarks>
        public void OnEndRequest(object source, EventArgs eventArgs)
        {
            HttpApplication app = (HttpApplication)source;

            //fix redirect (302) from IIS on 401 when basic auth is on see:
            //http://support.microsoft.com/kb/907273
            if (app.Response.StatusCode == 302 )
            {
                //only special areas, those Basic Auth enabled areas
                if (isBasicAuthArea(app.Request.Path.ToLower(), app.Request.UserAgent) == true )
                {
                    //only for the basic auth aware URLs, so other areas keep their redirect
                    string authHeader = String.Format(@"Basic Realm=""Basic Auth""");
                    // The challenge header is added before the status is reset because the client
                    // only resends credentials when a 401 carries WWW-Authenticate.
                    app.Context.Response.AppendHeader("WWW-Authenticate", authHeader);
                    //still return 401 even though IIS set it to 302 see http://support.microsoft.com/kb/907273
                    app.Context.Response.RedirectLocation = null;  //remove redirect, use status code. 
                    // IIS can turn a 401 into a 302 redirect to a login page, which a blog or list
                    // client cannot follow. Clearing RedirectLocation and restoring 401 gives the
                    // client a challenge it can answer with credentials, and only in the basic
                    // auth areas, so other pages keep their redirect.
                    app.Context.Response.StatusCode = 401;        //set status code again
                    app.Context.Response.StatusDescription = "Access Denied";  //set status code description

                }
            }
            else if  (app.Response.StatusCode == 401 )
            {
            
                //we are restricted so send back appropriate response
                string authHeader = String.Format(@"Basic Realm=""Basic Auth""");
                // Every 401 from any area gets the challenge, including those set by AccessDenied.
                app.Context.Response.AppendHeader("WWW-Authenticate", authHeader); 
            }
        }

        /// <summary>
        /// Sends a 401 Access Denied response
        /// </summary>
        /// <param name="context">An HttpContext object that encapsulates all HTTP-specific information about an individual HTTP request.</param>
        private void AccessDenied(HttpContext context)
        {
            HttpResponse response = context.Response;
            response.StatusCode = 401;
            response.StatusDescription = "Access Denied";
            // CompleteRequest skips the remaining pipeline events and goes to EndRequest, where
            // OnEndRequest adds the WWW-Authenticate header to this 401.
            context.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// Validates the user and returns an array of roles.
        /// </summary>
        /// <param name="userName">The user's name.</param>
        /// <param name="Password">The user's password.</param>
        /// <param name="roles">Out array of roles.</param>
        /// <returns>Whether or not the user is authenticated</returns>
        /// <remarks>
        /// Uses the ASP.NET Membership and Roles frameworks.
        /// </remarks>
        protected virtual bool AuthenticateUser(string userName, string Password, out string[] roles)
        {
            // roles must be assigned on every path because it is an out parameter, and it stays
            // null on failure.
            roles = null;
            try
            {
                // Validate the user.
                bool success = Membership.ValidateUser(userName, Password);

                //if Authenticated, get all the roles
                if (success)
                {
                    try
                    {
                        // A failing role lookup still leaves the user signed in, with roles left
                        // null, so the principal has no roles.
                        roles = Roles.GetRolesForUser(userName);
                    }
                    catch
                    {
                        //role lookup failures are ignored
                    }
                    // Success depends only on Membership.ValidateUser; the role lookup result
                    // never changes it.
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the membership provider counts as a failed login, which the
                // caller turns into a 401.
                System.Diagnostics.Debug.WriteLine("Error: " + ex.Message);
                return false;
            }

        }

    }
}
