/*
 * Integration tests that run the whole service in memory through WebApplicationFactory and call it
 * over HTTP, SignalR and CAP. The factory, and with it the server and its database, is shared by
 * all tests of the class. xUnit builds a new class instance per test, so each test gets fresh
 * application and user ids and sees only its own notifications. Identity travels in the X-User-Id
 * and X-Application-Id headers, and each successful answer is read through its data property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using DotNetCore.CAP;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Framework.Services.CAP;
using GALREVAN.NotificationService.Models;
using Xunit;

namespace GALREVAN.NotificationService.Tests
{
    public class NotificationApiTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _factory;
        private readonly Guid _applicationId = Guid.NewGuid();
        private readonly Guid _userId = Guid.NewGuid();
        private readonly HttpClient _client;

        public NotificationApiTests(WebApplicationFactory<Program> factory)
        {
            // Makes code that asks for the entry assembly see the service's assembly instead of
            // the test runner's.
            Assembly.SetEntryAssembly(typeof(Program).Assembly);
            _factory = factory;
            _client = CreateClient(_applicationId);
        }

        private HttpClient CreateClient(Guid applicationId)
        {
            var client = _factory.CreateClient();
            client.DefaultRequestHeaders.Add("X-User-Id", _userId.ToString());
            client.DefaultRequestHeaders.Add("X-Application-Id", applicationId.ToString());
            return client;
        }

        private async Task<JsonElement> SendAsync(HttpMethod method, string url, object body = null)
        {
            var response = await _client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) });
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
        }

        private Task<JsonElement> CreateAsync(string module, string objectId, string url = "v1/notifications")
        {
            // Each created notification belongs to the calling user and carries title Hello and
            // body World as metadata.
            return SendAsync(HttpMethod.Post, url, new { ownerId = _userId, module, objectId, metadataContent = new { title = "Hello", body = "World" } });
        }

        private static string[] Ids(JsonElement list)
        {
            return list.EnumerateArray().Select(n => n.GetProperty("id").GetString()).ToArray();
        }

        [Fact]
        public async Task CreatedNotificationsAreListedCountedAndFiltered()
        {
            // Created one after the other, so the second has the later CreatedAt and is listed
            // first.
            var older = (await CreateAsync("task", "p1")).GetProperty("id").GetString();
            var newer = (await CreateAsync("chat", "p2")).GetProperty("id").GetString();

            Assert.Equal(new[] { newer, older }, Ids(await SendAsync(HttpMethod.Get, "v1/notifications")));
            // Page 2 of size 1 skips (2 - 1) * 1 = 1 row of the newest-first list, leaving only
            // the older notification.
            Assert.Equal(new[] { older }, Ids(await SendAsync(HttpMethod.Get, "v1/notifications?pageSize=1&currentPage=2")));
            Assert.Equal(new[] { older }, Ids(await SendAsync(HttpMethod.Get, "v1/notifications?modules=task")));
            // Both are unread, since IsRead starts as false.
            Assert.Equal(2, (await SendAsync(HttpMethod.Get, "v1/notifications/unread/count")).GetInt64());
            Assert.Equal(new[] { older }, Ids(await SendAsync(HttpMethod.Get, "v1/notifications/parent/p1")));
            Assert.Equal(new[] { newer, older }, Ids(await SendAsync(HttpMethod.Get, $"v1/notifications/owner/{_userId}")));
            Assert.Equal(new[] { newer }, Ids(await SendAsync(HttpMethod.Get, "v1/notifications/filter?filter={\"objectId\":\"p2\"}")));
            Assert.Equal(new[] { older }, Ids(await SendAsync(HttpMethod.Post, "v1/notifications/filter", new { objectId = "p1" })));
            // A client with another application id gets an empty list, because every query is
            // restricted to the application.
            Assert.Empty(Ids((await CreateClient(Guid.NewGuid()).GetFromJsonAsync<JsonElement>("v1/notifications")).GetProperty("data")));
        }

        [Fact]
        public async Task ApiCreateConvertsMetadataThroughTheModelFactory()
        {
            // The api/v1 route is expected to go through the model factory. The owner comes from
            // the body, the application id from the header, and the keywords are the metadata
            // values joined by a space.
            var created = await CreateAsync("task", "p1", "api/v1/notifications");

            Assert.Equal(_userId.ToString(), created.GetProperty("ownerId").GetString());
            Assert.Equal(_applicationId.ToString(), created.GetProperty("applicationId").GetString());
            Assert.Equal("Hello", created.GetProperty("metadataContent").GetProperty("title").GetString());
            Assert.Equal("Hello World", created.GetProperty("searchKeywords").GetString());
        }

        /// <summary>
        /// Runs once per route prefix, each time with fresh ids, so both runs start with no
        /// notifications.
        /// </summary>
        [Theory]
        [InlineData("v1")]
        [InlineData("api/v1")]
        public async Task ManyUsersGetOneNotificationEachAndCanMarkThemRead(string version)
        {
            var other = Guid.NewGuid();
            var created = await SendAsync(HttpMethod.Post, $"{version}/notifications/many-users", new { recievers = new[] { _userId, other }, module = "task" });
            var ids = Ids(created);
            // One notification per receiver, in the order given, each owned by its receiver's Guid
            // text.
            Assert.Equal(new[] { _userId.ToString(), other.ToString() }, created.EnumerateArray().Select(n => n.GetProperty("ownerId").GetString()));

            var patched = await SendAsync(HttpMethod.Patch, $"{version}/notifications/{ids[0]}", new { isRead = true });
            Assert.True(patched.GetProperty("isRead").GetBoolean());
            // The count is expected to cover only the caller's notifications: the other receiver's
            // one is still unread, yet the count is 0.
            Assert.Equal(0, (await SendAsync(HttpMethod.Get, "v1/notifications/unread/count")).GetInt64());

            var many = await SendAsync(HttpMethod.Patch, $"{version}/notifications/many", new[] { new { id = ids[0], isRead = false }, new { id = ids[1], isRead = true } });
            Assert.Equal(new[] { false, true }, many.EnumerateArray().Select(n => n.GetProperty("isRead").GetBoolean()));
            // Now the caller's own notification is unread again and the other receiver's is read,
            // so the count is 1.
            Assert.Equal(1, (await SendAsync(HttpMethod.Get, "v1/notifications/unread/count")).GetInt64());

            var missing = await _client.PatchAsJsonAsync($"{version}/notifications/{Guid.NewGuid()}", new { isRead = true });
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Equal("NotificationNotFound", (await missing.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        }

        [Fact]
        public async Task MakeAsSeenIsReadBackAsLastSeen()
        {
            // Before any make-as-seen call, the data is null because the last-seen lookup finds no
            // record.
            Assert.Equal(JsonValueKind.Null, (await SendAsync(HttpMethod.Get, "v1/notifications/last-seen")).ValueKind);
            await SendAsync(HttpMethod.Put, "v1/notifications/make-as-seen");
            // The second call updates the record the first call created, since both share the same
            // application and user.
            var seen = await SendAsync(HttpMethod.Put, "api/v1/notifications/make-as-seen");

            var lastSeen = await SendAsync(HttpMethod.Get, "v1/notifications/last-seen");
            // One millisecond of slack: the returned time is the in-memory value with 100 ns
            // ticks, while the value read back went through PostgreSQL, which keeps microseconds.
            Assert.Equal(seen[0].GetProperty("lastSeenAt").GetDateTime(), lastSeen.GetProperty("lastSeenAt").GetDateTime(), TimeSpan.FromMilliseconds(1));
        }

        [Fact]
        public async Task DeleteManyDeletesAndAnswersTheMatchingNotifications()
        {
            var deletedId = (await CreateAsync("task", "p1")).GetProperty("id").GetString();
            var keptId = (await CreateAsync("task", "p2")).GetProperty("id").GetString();

            // Only the p1 notification matches the objectId filter, so it alone is deleted and
            // returned.
            Assert.Equal(new[] { deletedId }, Ids(await SendAsync(HttpMethod.Post, "v1/notifications/delete-many", new { objectId = "p1" })));
            Assert.Equal(new[] { keptId }, Ids(await SendAsync(HttpMethod.Get, "v1/notifications")));
        }

        [Fact]
        public async Task RequestWithoutUserIsUnauthorized()
        {
            // A client without the identity headers is refused before any service call.
            var response = await _factory.CreateClient().GetAsync("v1/notifications");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task OwnerIsSignalledWhenANotificationIsCreatedForIt()
        {
            var server = _factory.Server;
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(server.BaseAddress, "hubs/notification"), o =>
                {
                    o.HttpMessageHandlerFactory = _ => server.CreateHandler();
                    // The in-memory handler only carries plain HTTP requests, so long polling is
                    // used.
                    o.Transports = HttpTransportType.LongPolling;
                    // These headers let OnConnectedAsync find the actor and join the user's group.
                    o.Headers["X-User-Id"] = _userId.ToString();
                    o.Headers["X-Application-Id"] = _applicationId.ToString();
                })
                .Build();
            var signalled = new TaskCompletionSource();
            connection.On("NotificationChanged", () => signalled.TrySetResult());
            await connection.StartAsync();
            // Invokes a method NotificationHub does not define and ignores the error. The round
            // trip only ensures the server has finished connecting, group join included, before
            // the notification is created.
            await Record.ExceptionAsync(() => connection.InvokeAsync("RoundTripAfterJoiningTheGroup"));

            await CreateAsync("task", "p1");

            // Passes only if the signal arrives within ten seconds.
            Assert.Same(signalled.Task, await Task.WhenAny(signalled.Task, Task.Delay(TimeSpan.FromSeconds(10))));
            await connection.DisposeAsync();
        }

        [Fact]
        public async Task CapEventsSaveTheNotificationsTheyCarry()
        {
            var publisher = _factory.Services.GetRequiredService<ICapPublisher>();
            var other = Guid.NewGuid();
            // The single-user event and the list event with two receivers are expected to save
            // three notifications in all.
            await publisher.PublishAsync("send.notification.to.user.event", new CapBaseMessage<NotificationRequestModel>
                { ApplicationId = _applicationId, Content = new NotificationRequestModel { OwnerId = _userId.ToString(), Module = "user" } });
            await publisher.PublishAsync("send.notification.to.list.of.users.event", new CapBaseMessage<NotificationsRequestModel>
                { ApplicationId = _applicationId, Content = new NotificationsRequestModel { Recievers = new List<Guid> { _userId, other }, Module = "list" } });

            var saved = await SendAsync(HttpMethod.Post, "v1/notifications/filter", new { });
            // Events are handled in the background, so the list is polled every 100 ms, for up to
            // about ten seconds, until three notifications appear.
            for (var i = 0; i < 100 && saved.GetArrayLength() < 3; i++)
            {
                await Task.Delay(100);
                saved = await SendAsync(HttpMethod.Post, "v1/notifications/filter", new { });
            }

            var ownersAndModules = saved.EnumerateArray().Select(n => $"{n.GetProperty("ownerId").GetString()} {n.GetProperty("module").GetString()}");
            // Both sides are sorted because the order in which the events get saved is not fixed.
            Assert.Equal(new[] { $"{_userId} list", $"{_userId} user", $"{other} list" }.OrderBy(s => s), ownersAndModules.OrderBy(s => s));
        }
    }
}
