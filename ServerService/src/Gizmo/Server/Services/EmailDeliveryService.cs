/*
 * Sends HTML email over SMTP using MailKit and MimeKit, with settings read from a monitored
 * SMTPConfig. SendAsHtmlAsync forwards to SendMailAsync with no attachments. SendMailAsync builds
 * a MimeMessage whose single sender is used for both From and Reply-To, and SendAsync then
 * connects, optionally authenticates and sends it. The configuration is read through CurrentValue
 * on every check and every send, so changes to the options take effect without recreating the
 * service. CanDispatch lets callers test whether the current settings allow sending before they
 * try.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

using MailKit.Net.Smtp;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using MimeKit;

using SharedLib;
using SharedLib.Configuration;

namespace Gizmo.Server.Services
{
	/// <summary>
	/// Implements the default email delivery service.
	/// </summary>
	[Export]
	[Export(typeof(IEmailDeliveryService))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	[Register(typeof(IEmailDeliveryService))]
	public sealed class EmailDeliveryService : IEmailDeliveryService
	{
		readonly IOptionsMonitor<SMTPConfig> _options;
		readonly IViewRenderService? _viewRenderService;

		public EmailDeliveryService
		(
			IOptionsMonitor<SMTPConfig> options,
			IViewRenderService? viewRenderService
		)
		{
			_options = options;
			_viewRenderService = viewRenderService;
		}

		[Obsolete("Need to use the service directly.")]
		public IViewRenderService? ViewRenderer => _viewRenderService;
		public IOptionsMonitor<SMTPConfig> Options => _options;

		/// <summary>
		/// This is true only when a configuration exists and is enabled, and, if authentication is
		/// on, has a non-blank username and password. For example, IsEnabled with
		/// EnableAuthentication and an empty Password yields false.
		/// </summary>
		public bool CanDispatch
		{
			get
			{
				var config = GetConfiguration();
				if (config == null)
				{
					return false;
				}

				if (!config.IsEnabled)
				{
					return false;
				}

				if (config.EnableAuthentication && (string.IsNullOrWhiteSpace(config.Username) || string.IsNullOrWhiteSpace(config.Password)))
				{
					return false;
				}

				return true;
			}
		}

		public async Task SendMailAsync(string html, string sender, string senderName, string recepient, string recepientName, string subject, List<MailAttachement> attachements, CancellationToken ct = default)
		{
			var message = new MimeMessage
			{
				Subject = subject
			};

			message.From.Add(new MailboxAddress(senderName, sender));
			message.ReplyTo.Add(new MailboxAddress(senderName, sender)); // Reply to local sender instead of the recipient.
			message.To.Add(new MailboxAddress(recepientName, recepient));

			// A null or empty attachment list takes the else branch, which produces a single HTML
			// text part instead of a multipart body.
			if (attachements is not null && attachements.Count > 0)
			{
				// Create a multipart message containing html.
				var builder = new BodyBuilder
				{
					HtmlBody = html
				};

				var attachementCount = attachements.Count;
				for (var i = 0; i < attachementCount; i++)
				{
					var attachement = attachements[i];

					// Attachments are added in list order, each by its file name and data.
					builder.Attachments.Add
					(
						attachement.FileName,
						attachement.Data
					);
				}

				// Set the Body to the built multipart message.
				message.Body = builder.ToMessageBody();
			}
			else
			{
				// Create html content.
				message.Body = new TextPart(MimeKit.Text.TextFormat.Html)
				{
					Text = html
				};
			}

			await SendAsync(message, ct);
		}

		public async Task SendAsHtmlAsync(string html, string sender, string senderName, string recepient, string recepientName, string subject, CancellationToken ct = default)
		{
			await SendMailAsync(html, sender, senderName, recepient, recepientName, subject, attachements: null, ct);
		}

		public async Task SendAsync(MimeMessage message, CancellationToken ct = default)
		{
			if (message is null)
			{
				throw new ArgumentNullException(nameof(message));
			}

			// With no configuration this throws. SendAsync does not itself check IsEnabled or the
			// credentials the way CanDispatch does.
			var smtpConfiguration = GetConfiguration();
			if (smtpConfiguration == null)
			{
				throw new ArgumentNullException(nameof(smtpConfiguration));
			}

			// Any SMTPSecurity value other than StartTLS or SSLTLS leaves the connection at None,
			// so it is unencrypted.
			MailKit.Security.SecureSocketOptions secureSocketOption = MailKit.Security.SecureSocketOptions.None;
			switch (smtpConfiguration.SMTPSecurity)
			{
				case SharedLib.SMTPSecurity.StartTLS:
					secureSocketOption = MailKit.Security.SecureSocketOptions.StartTls;
					break;

				case SharedLib.SMTPSecurity.SSLTLS:
					secureSocketOption = MailKit.Security.SecureSocketOptions.SslOnConnect;
					break;
			}

			// A new client is created for each message and disposed after the send, so no
			// connection is kept between sends.
			using (var client = GetClient())
			{
				await client.ConnectAsync(smtpConfiguration.Host, smtpConfiguration.Port, secureSocketOption, ct);

				if (smtpConfiguration.EnableAuthentication)
				{
					await client.AuthenticateAsync(smtpConfiguration.Username, smtpConfiguration.Password, ct);
				}

				await client.SendAsync(message, ct);
			}
		}

		private SMTPConfig? GetConfiguration()
		{
			return Options.CurrentValue;
		}

		private SmtpClient GetClient()
		{
			return new SmtpClient();
		}
	}
}
