/*
 * Declares the attributes that tag REST API methods, parameters, fields and return values with
 * route, intent, required rights, parameter location and documentation, plus a result type that
 * wraps an error.
 */
using System;
using System.Net;
using IOLicence.V2;

namespace WebServiceCore.RestApi
{
	public class RestApiResult : RestApiResult<RestApiError>
	{
		public RestApiResult()
		{
		}

		/// <summary>
		/// The message falls back to the status name, so NotFound with no message gives "NotFound".
		/// The base result is built with OK, and the requested code is kept separately in
		/// LocalResponseCode.
		/// </summary>
		public RestApiResult(HttpStatusCode httpErrorCode, string errorMsg = null) : base(new RestApiError(errorMsg == null ? httpErrorCode.ToString() : errorMsg), HttpStatusCode.OK)
		{
			LocalResponseCode = httpErrorCode;
		}
	}

	/// <summary>
	/// A method may carry several of these, one per right and permission pair.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class RestApiRightAttribute : Attribute
	{
		internal Right _Right;
		internal Permission _Permission;

		public RestApiRightAttribute(Right right, Permission permission)
		{
			this._Right = right;
			this._Permission = permission;
		}
	}

	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
	public class RestApiParamAttribute : Attribute
	{
		public ParamLocation Location;
		public bool Obsolete;
	}

	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
	public class RestApiBodyParamAttribute : RestApiParamAttribute
	{
		/// <summary>
		/// Body parameters differ from the base only by presetting Location, so callers need not
		/// set it.
		/// </summary>
		public RestApiBodyParamAttribute()
		{
			Location = ParamLocation.Body;
		}
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = false)]
	public class RestApiDocAttribute : Attribute
	{
		public string UniqueName;
		public string Summary;
		public string Description;
		public string Readme;

		public RestApiDocAttribute(string description = "")
		{
			Description = description;
		}
	}

	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public class RestApiFieldDocAttribute : RestApiDocAttribute
	{
		public RestApiDocAccess Access;

		/// <summary>
		/// The access level is stored beside the description, which the base constructor sets.
		/// </summary>
		public RestApiFieldDocAttribute(RestApiDocAccess access, string description = "") : base(description)
		{
			Access = access;
		}
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public class RestApiAttribute : Attribute
	{
		public RestApiIntent Intent;
		public string ContentType;
		public string Route;
	}
}
