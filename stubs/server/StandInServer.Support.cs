// Stand-in for the ElsaZa server: app config, ads, pages, events, notices, developer messages and uploads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BelriLia.StandIn
{
    public sealed partial class StandInServer
    {
        private readonly List<StandInSubmission> _submissions = new List<StandInSubmission>();
        private readonly Dictionary<string, string> _messageSessions = new Dictionary<string, string>();
        private readonly Dictionary<string, (string Type, byte[] Data)> _images = new Dictionary<string, (string, byte[])>();

        private IEnumerable<JObject> Notices => _data["notices"].Children<JObject>();

        private static string ImageType(byte[] d)
        {
            string head = Encoding.ASCII.GetString(d, 0, Math.Min(12, d.Length));
            return d.Length < 12 ? null
                : d[0] == 0x89 && head.Substring(1, 3) == "PNG" ? "image/png"
                : d[0] == 0xFF && d[1] == 0xD8 ? "image/jpeg"
                : head.StartsWith("GIF8") ? "image/gif"
                : head.StartsWith("RIFF") && head.Substring(8, 4) == "WEBP" ? "image/webp"
                : head.StartsWith("BM") ? "image/bmp" : null;
        }

        private StandInSubmission Submit(string kind, Req r, Part file, params string[] fields)
        {
            var s = new StandInSubmission { Id = NewId(kind), Kind = kind, UserId = r.User?.Id, FileName = file?.FileName, Data = file?.Data, CreatedAt = Now() };
            foreach (var name in fields.Where(f => r.Field(f) != null)) s.Fields[name] = r.Field(name);
            _submissions.Add(s);
            return s;
        }

        private StandInUser MessageUser(Req r)
        {
            var token = r.Headers["X-Message-Session"] ?? "";
            return _messageSessions.TryGetValue(token, out var id) && _users.TryGetValue(id, out var user) ? user
                : throw Fail(401, "INVALID_MESSAGE_SESSION", "The message session has expired; open the messages again.");
        }

        private Reply GetConfig(Req r)
        {
            var config = (JObject)_data["config"].DeepClone();
            config["userAgreementUrl"] = Abs(config.Value<string>("userAgreementUrl"));
            config["privacyPolicyUrl"] = Abs(config.Value<string>("privacyPolicyUrl"));
            config["deviceOwnedByFormal"] = r.DeviceId != null && _formalDevices.Contains(r.DeviceId);
            return Ok(config);
        }

        private Reply GetAds(Req r)
        {
            var placement = r.Query["placement"];
            var ads = _data["ads"].Children<JObject>()
                .Where(a => string.IsNullOrEmpty(placement) || a.Value<string>("placement") == placement)
                .Select(a =>
                {
                    var ad = (JObject)a.DeepClone();
                    ad["url"] = Abs(ad.Value<string>("url"));
                    return ad;
                });
            return Ok(new { ads });
        }

        private Reply GetPage(Req r)
        {
            var page = _data["pages"][r.Path] as JObject;
            return page == null ? Html(404, "Not found", "There is no page " + r.Path + ".")
                : Html(200, page.Value<string>("title"), page.Value<string>("text"));
        }

        private Reply PostEvent(Req r)
        {
            if (string.IsNullOrWhiteSpace(r.Field("name"))) throw Fail(400, "EVENT_NAME_REQUIRED", "An event needs a name.");
            Submit("event", r, null, "name", "properties").Fields["body"] = Encoding.UTF8.GetString(r.Body);
            return NoContent();
        }

        private Reply PostLogs(Req r)
        {
            var file = r.Parts.FirstOrDefault(p => p.FileName != null);
            Require(file != null && file.Data.Length >= 4 && file.Data[0] == 'P' && file.Data[1] == 'K', 400, "INVALID_LOG_FILE", "The logs must be uploaded as a zip file.");
            var log = Submit("log", r, file, "reason");
            log.FileName = string.IsNullOrEmpty(file.FileName) ? log.Id + ".zip" : file.FileName;
            return Ok(new { filename = log.FileName, logId = log.Id, size = (long)file.Data.Length });
        }

        private Reply PostProblemReport(Req r)
        {
            if (string.IsNullOrWhiteSpace(r.Field("description"))) throw Fail(400, "DESCRIPTION_REQUIRED", "Describe the problem.");
            var email = r.Field("email");
            if (!string.IsNullOrWhiteSpace(email) && !(NormalizeAccount(email) ?? "").Contains("@")) throw Fail(400, "INVALID_EMAIL", "The email address is not valid.");
            var file = r.Parts.FirstOrDefault(p => p.FileName != null);
            var report = Submit("problem", r, file, "module", "code", "description", "context", "email", "originalFilename");
            report.FileName = r.Field("originalFilename") ?? file?.FileName;
            return Ok(new { reportId = report.Id });
        }

        private Reply PostContact(Req r)
        {
            var contact = (r.Field("contact") ?? "").Trim();
            var content = (r.Field("content") ?? "").Trim();
            Require(contact.Length <= 190 && NormalizeAccount(contact) != null, 400, "INVALID_CONTACT", "Leave a phone number or email address to be answered at.");
            if (content.Length == 0 || content.Length > 2000) throw Fail(400, "INVALID_CONTENT", "The message must have 1 to 2000 characters.");
            return Ok(new { ok = true, contactId = Submit("contact", r, null, "contact", "content").Id });
        }

        private Reply GetNoticeSummary(Req r)
        {
            var u = r.User;
            return Ok(new
            {
                notices = new { unread = Notices.Count(n => !u.ReadNotices.Contains(n.Value<string>("noticeId"))) },
                messages = new { unreadReplies = u.Messages.Sum(m => m.Replies.Count(x => x.BuyerReadAt == null)) }
            });
        }

        private Reply GetNotices(Req r)
        {
            int page = r.Int("page", 1), size = r.Int("pageSize", 20);
            var items = Notices.OrderByDescending(n => n.Value<string>("createdAt"), StringComparer.Ordinal)
                .Skip((page - 1) * size).Take(size).Select(n =>
                {
                    var item = (JObject)n.DeepClone();
                    item["read"] = r.User.ReadNotices.Contains(n.Value<string>("noticeId"));
                    return item;
                });
            return Ok(new { items, total = Notices.Count() });
        }

        private Reply PostNoticesRead(Req r)
        {
            var ids = r.Json["noticeIds"] as JArray;
            var known = Notices.Select(n => n.Value<string>("noticeId"));
            r.User.ReadNotices.UnionWith(ids == null ? known : ids.Select(t => (string)t).Where(known.Contains));
            return NoContent();
        }

        private Reply PostMessageSession(Req r)
        {
            var token = Token();
            _messageSessions[token] = r.User.Id;
            return Ok(new { sessionToken = token });
        }

        private Reply GetThread(Req r)
        {
            var messages = MessageUser(r).Messages.Select(m => new
            {
                messageId = m.Id, content = m.Content, createdAt = m.CreatedAt, images = m.ImageIds.Select(id => new { id }),
                replies = m.Replies.Select(x => new { content = x.Content, createdAt = x.CreatedAt, buyerReadAt = x.BuyerReadAt })
            });
            return Ok(new { thread = new { messages } });
        }

        private Reply PostMessage(Req r)
        {
            var user = MessageUser(r);
            var content = (r.Field("content") ?? "").Trim();
            var images = r.IsMultipart ? r.Parts.Where(p => p.FileName != null).ToList() : new List<Part>();
            if (content.Length == 0 && images.Count == 0) throw Fail(400, "MESSAGE_EMPTY", "Write a message or add an image.");
            if (content.Length > 200 || images.Count > 3) throw Fail(400, "MESSAGE_TOO_LONG", "A message has at most 200 characters and 3 images.");
            Require(images.All(p => ImageType(p.Data) != null && p.Data.Length <= 5 * 1024 * 1024), 400, "INVALID_IMAGE", "Each image must be a PNG, JPEG, GIF, WebP or BMP file of at most 5 MiB.");
            var message = new StandInMessage { Id = NewId("msg"), Content = content, CreatedAt = Now() };
            foreach (var image in images)
            {
                var id = NewId("img");
                _images[id] = (ImageType(image.Data), image.Data);
                message.ImageIds.Add(id);
            }
            user.Messages.Add(message);
            return Ok(new { messageId = message.Id });
        }

        private Reply PostMessageRead(Req r)
        {
            var message = MessageUser(r).Messages.FirstOrDefault(m => m.Id == r.Arg("id"))
                ?? throw Fail(404, "MESSAGE_NOT_FOUND", "No such message.");
            foreach (var reply in message.Replies.Where(x => x.BuyerReadAt == null)) reply.BuyerReadAt = Now();
            return NoContent();
        }

        private Reply GetMessageImage(Req r)
        {
            var id = r.Arg("id");
            if (!MessageUser(r).Messages.Any(m => m.ImageIds.Contains(id)) || !_images.TryGetValue(id, out var image)) throw Fail(404, "IMAGE_NOT_FOUND", "No such image.");
            return new Reply { Type = image.Type, Body = image.Data };
        }
    }
}
