// Live updates: the page's connection to the hub AsyncRequestHub through the long-polling end point of the
// SignalR replacement (stubs/SignalR: /signalr/connect, send, poll, disconnect with ?hub=&connectionId=).
// Each polled message {Method, Args} calls the page function of that name (joined, rejoined, leave and the
// subscriptions' callbacks: refreshDevicesList, refreshTasksList, ...; forceLogout is subscribed here). Needs miletia.js.
miletia.live = (function () {
    var hub = 'AsyncRequestHub', id = null, waiting = [], stopped = false;

    function call(action, body, done) {
        var xhr = new XMLHttpRequest();
        xhr.open('POST', '/signalr/' + action + '?hub=' + hub + (id ? '&connectionId=' + id : ''));
        xhr.setRequestHeader('Content-Type', 'application/json');
        xhr.onload = function () {
            var result = null;
            try { result = JSON.parse(xhr.responseText); } catch (e) { }
            if (done) done(xhr.status === 200, result);
        };
        xhr.onerror = function () { if (done) done(false, null); };
        xhr.send(body ? JSON.stringify(body) : null);
    }

    function poll() {
        if (stopped) return;
        call('poll', null, function (ok, messages) {
            if (!ok || !Array.isArray(messages)) { setTimeout(poll, 5000); return; }
            messages.forEach(function (message) {
                var method = window[message.Method];
                if (typeof method === 'function') method.apply(window, message.Args || []);
            });
            poll();
        });
    }

    // Calls a public hub method (e.g. "SubscribeDevicesList") with its arguments; done(result).
    function invoke(method, args, done) {
        if (!id) { waiting.push([method, args, done]); return; }
        call('send', { Method: method, Args: args || [] }, function (ok, answer) { if (done) done(answer && answer.Result); });
    }

    function start() {
        call('connect', null, function (ok, answer) {
            if (!ok || !answer) return;
            id = answer.ConnectionId;
            poll();
            invoke('SubscribeForceLogout', []);
            waiting.splice(0).forEach(function (pending) { invoke.apply(null, pending); });
        });
    }

    // The hub tells every connection who joins or leaves: only this page's own id counts, and not once the page
    // is leaving (its own disconnect, sent on beforeunload, would otherwise turn the user's navigation to the login).
    window.joined = function (connectionId) { };
    window.rejoined = function (connectionId) { };
    window.leave = function (connectionId) {
        if (stopped || (connectionId !== id && id)) return;
        stopped = true;
        window.location = '/Account/Login?returnUrl=' + encodeURIComponent(window.location.pathname + window.location.hash);
    };
    // The session was closed elsewhere (another sign-in, deletion): the hub gives the page to open.
    window.forceLogout = function (url) {
        stopped = true;
        window.location = url;
    };
    window.addEventListener('beforeunload', function () {
        stopped = true;
        if (id && navigator.sendBeacon) navigator.sendBeacon('/signalr/disconnect?hub=' + hub + '&connectionId=' + id);
    });

    return { start: start, invoke: invoke, id: function () { return id; } };
})();
