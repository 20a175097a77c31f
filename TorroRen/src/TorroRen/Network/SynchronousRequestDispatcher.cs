/*
 * Request dispatcher that, when built with a connector type and ID, stamps each outgoing TorroRen
 * request with the sender's ID and the local clock before sending. The single-argument constructor
 * leaves requests as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agatha.Common;
using Elnero.Playback.Client.Shared;
using Elnero.Playback.Client.Shared.Communication;
using TorroRen.Common;
using Hyena;

namespace TorroRen.Network
{
	internal class SynchronousRequestDispatcher : RequestDispatcher
	{
		public Guid ConnectorID { get; private set; }

		public ConnectorType ConnectorType { get; private set; }

		private bool FillRequestData { get; set; }

		public SynchronousRequestDispatcher(IRequestProcessor requestProcessor)
			: base(requestProcessor)
		{
			FillRequestData = false;
		}

		public SynchronousRequestDispatcher(IRequestProcessor requestProcessor, ConnectorType type, Guid id)
			: base(requestProcessor)
		{
			FillRequestData = true;
			ConnectorID = id;
			ConnectorType = type;
		}

		protected override void BeforeSendingRequests(IEnumerable<Request> requestsToProcess)
		{
			base.BeforeSendingRequests(requestsToProcess);

			// Two-way requests also get IsCheckinAcknowledgeEnabled set; one-way requests get only
			// the ID and time fields.
			if (FillRequestData)
			{
				foreach (var request in requestsToProcess.OfType<BaseTorroRenRequest>())
				{
					// A ConnectorType other than Player or CloudExtender sets neither ID field.
					if (ConnectorType == ConnectorType.Player)
					{
						request.PlayerID = ConnectorID;
					}
					if (ConnectorType == ConnectorType.CloudExtender)
					{
						request.CloudExtenderID = ConnectorID;
					}

					request.IsCheckinAcknowledgeEnabled = true;
					// The offset is in minutes east of UTC: UTC+2 sends 120, UTC+5:30 sends 330,
					// UTC-5 sends -300; the cast drops any fraction.
					request.UtcOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
					request.LocalTime = DateTimeUtil.ToTimeT(DateTime.Now);
				}

				foreach (var request in requestsToProcess.OfType<BaseTorroRenOneWayRequest>())
				{
					if (ConnectorType == ConnectorType.Player)
					{
						request.PlayerID = ConnectorID;
					}
					if (ConnectorType == ConnectorType.CloudExtender)
					{
						request.CloudExtenderID = ConnectorID;
					}

					request.UtcOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
					request.LocalTime = DateTimeUtil.ToTimeT(DateTime.Now);
				}
			}
		}
	}
}
