/*
 * Attachment states, where None is zero and so is the value of any unset field.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace GardeVo.QuareVik.App.Services;

public enum GardeVoAttachmentStatus
{
	None = 0,
	Active = 1,
	Revoked = 2,
}
