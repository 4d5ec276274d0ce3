/*
 * Export job states with explicitly pinned numbers; None is the zero default.
 */
using System.Net.Http.Json;

namespace GardeVo.QuareVik.App.Services;

public enum GardeVoExportJobStatus
{
	None = 0,
	Accepted = 1,
	Pending = 2,
	Running = 3,
	Completed = 4,
	Failed = 5,
	Cancelled = 6,
	Queued = 7,
	Packaging = 8,
}
