// The web manager's page script: loads the partial views into the page (the shell's hash "#/Controller/Action"),
// sends forms and calls with the page's anti-forgery token, and fills the lists from the jqGrid-shaped JSON
// actions ({page, total, records, rows}).
var miletia = (function () {
    function token() {
        var input = document.querySelector('input[name=__RequestVerificationToken]');
        return input ? input.value : null;
    }

    function encode(data) {
        var parts = [];
        for (var key in data || {}) {
            [].concat(data[key] == null ? [] : data[key]).forEach(function (value) {
                parts.push(encodeURIComponent(key) + '=' + encodeURIComponent(value));
            });
        }
        return parts.join('&');
    }

    // Sends a GET or POST; done(result, xhr) gets parsed JSON or the HTML text.
    function send(method, url, data, done) {
        var xhr = new XMLHttpRequest(), body = null;
        if (typeof FormData !== 'undefined' && data instanceof FormData) {
            body = data;
            if (token() && !data.has('__RequestVerificationToken')) body.append('__RequestVerificationToken', token());
        } else if (method === 'GET') {
            var query = encode(data);
            if (query) url += (url.indexOf('?') < 0 ? '?' : '&') + query;
        } else {
            data = data || {};
            if (token() && data.__RequestVerificationToken === undefined) data.__RequestVerificationToken = token();
            body = encode(data);
        }
        xhr.open(method, url);
        xhr.setRequestHeader('X-Requested-With', 'XMLHttpRequest');
        if (typeof body === 'string') xhr.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
        xhr.onload = function () {
            var result = xhr.responseText;
            if ((xhr.getResponseHeader('Content-Type') || '').indexOf('json') >= 0) {
                try { result = JSON.parse(result); } catch (e) { }
            }
            if (done) done(result, xhr);
        };
        xhr.send(body);
    }

    // Text of an answer: localized error message, JSON or HTML.
    function text(result) {
        if (result && result.LocalizationKey !== undefined) return (window.localization && localization[result.LocalizationKey]) || result.Message;
        return typeof result === 'string' ? result : JSON.stringify(result);
    }

    // Puts an answer into the element: HTML (its scripts run, its lists fill) or text.
    function show(element, result) {
        if (typeof result !== 'string') { element.textContent = text(result); return; }
        element.innerHTML = result;
        [].forEach.call(element.querySelectorAll('script'), function (old) {
            var script = document.createElement('script');
            if (old.src) script.src = old.src; else script.text = old.text;
            old.parentNode.replaceChild(script, old);
        });
        init(element);
    }

    function load(url, element) {
        send('GET', url, null, function (result) { show(element, result); });
    }

    // Fills a <table data-grid="url"> (data-method, data-rows, data-params JSON, data-link "/X/{id}").
    function grid(table, page) {
        var state = table.grid || (table.grid = { page: 1, sidx: '', sord: 'asc' });
        if (page) state.page = page;
        [].forEach.call(table.querySelectorAll('thead th[data-name]'), function (th) {
            th.onclick = th.onclick || function () {
                state.sord = state.sidx === th.getAttribute('data-name') && state.sord === 'asc' ? 'desc' : 'asc';
                state.sidx = th.getAttribute('data-name');
                grid(table);
            };
        });
        var params = JSON.parse(table.getAttribute('data-params') || '{}');
        params.rows = table.getAttribute('data-rows') || 20;
        params.page = state.page;
        params.sidx = state.sidx;
        params.sord = state.sord;
        send((table.getAttribute('data-method') || 'GET').toUpperCase(), table.getAttribute('data-grid'), params, function (data) {
            var rows = Array.isArray(data) ? data : data == null || data === '' ? [] : typeof data !== 'object' ? [{ value: data }] : data.rows || data.Rows || [data];
            var names = [].map.call(table.querySelectorAll('thead th'), function (th) { return th.getAttribute('data-name'); });
            var named = names.some(function (name) { return name; }), link = table.getAttribute('data-link');
            var body = table.tBodies[0] || table.appendChild(document.createElement('tbody'));
            body.innerHTML = '';
            rows.forEach(function (row) {
                var tr = body.insertRow(), id = row.id !== undefined ? row.id : row.Id;
                var cells = row.cell || (named ? names.map(function (name) { return name ? row[name] : ''; }) : Object.keys(row).map(function (key) { return row[key]; }));
                if (id !== undefined) tr.setAttribute('data-id', id);
                cells.forEach(function (value, i) {
                    var cell = tr.insertCell(), content = value == null ? '' : typeof value === 'object' ? JSON.stringify(value) : date(String(value));
                    if (link && i === 0) {
                        var a = cell.appendChild(document.createElement('a'));
                        a.href = link.replace(/\{(\w+)\}/g, function (all, key) { return encodeURIComponent(key === 'id' ? id : row[key]); });
                        a.textContent = content;
                    } else cell.textContent = content;
                });
            });
            var foot = table.tFoot || table.createTFoot();
            foot.innerHTML = '';
            if (!Array.isArray(data) && data && data.total !== undefined) {
                var cell = foot.insertRow().insertCell();
                cell.colSpan = names.length || 1;
                [['<', state.page - 1], ['>', state.page + 1]].forEach(function (pair) {
                    if (pair[1] < 1 || pair[1] > data.total) return;
                    var button = cell.appendChild(document.createElement('button'));
                    button.type = 'button';
                    button.textContent = pair[0];
                    button.onclick = function () { grid(table, pair[1]); };
                });
                cell.appendChild(document.createTextNode(' ' + data.page + ' / ' + data.total + ' (' + data.records + ')'));
            }
        });
    }

    // JSON dates of the actions ("/Date(ms)/") as local dates; unset dates (before 1900, e.g. DateTime.MinValue) as empty.
    function date(text) {
        var match = /^\/Date\((-?\d+)\)\/$/.exec(text);
        return !match ? text : +match[1] < -2208988800000 ? '' : new Date(+match[1]).toLocaleString();
    }

    // Reloads the lists in the element (the document when none).
    function reload(element) {
        [].forEach.call((element || document).querySelectorAll('table[data-grid]'), function (table) { grid(table); });
    }

    // Sets up what a page or a loaded partial holds: labels to localize, parts to load and lists to fill.
    function init(element) {
        [].forEach.call(element.querySelectorAll('[data-label]'), function (label) {
            var key = label.getAttribute('data-label');
            if (window.localization && localization[key]) label.textContent = localization[key];
        });
        [].forEach.call(element.querySelectorAll('[data-load]'), function (part) {
            var url = part.getAttribute('data-load');
            part.removeAttribute('data-load');
            load(url, part);
        });
        [].forEach.call(element.querySelectorAll('select[data-options]'), function (select) { options(select); });
        reload(element);
    }

    // Fills a <select data-options="url" data-text="Text" data-value="Value"> from a JSON list (texts localized).
    function options(select) {
        send('GET', select.getAttribute('data-options'), null, function (items) {
            var textKey = select.getAttribute('data-text') || 'Text', valueKey = select.getAttribute('data-value') || 'Value';
            [].concat(Array.isArray(items) ? items : []).forEach(function (item) {
                var text = typeof item === 'object' ? item[textKey] : item, option = select.appendChild(document.createElement('option'));
                option.value = typeof item === 'object' ? item[valueKey] : item;
                option.textContent = (window.localization && localization[text]) || text;
            });
        });
    }

    // Forms with data-ajax are sent with XHR; the answer goes into the data-ajax target (else after the form).
    // Forms with data-hash open that page of the shell with the form's fields as its query.
    document.addEventListener('submit', function (event) {
        var form = event.target;
        if (form.hasAttribute('data-hash')) {
            event.preventDefault();
            window.location.hash = form.getAttribute('data-hash') + '?' + new URLSearchParams(new FormData(form));
            return;
        }
        if (!form.hasAttribute('data-ajax')) return;
        event.preventDefault();
        var selector = form.getAttribute('data-ajax'), target = selector ? document.querySelector(selector) : null;
        if (!target) {
            target = form.nextElementSibling && form.nextElementSibling.className === 'result' ? form.nextElementSibling : document.createElement('div');
            target.className = 'result';
            form.parentNode.insertBefore(target, form.nextSibling);
        }
        send((form.getAttribute('method') || 'GET').toUpperCase(), form.getAttribute('action'), new FormData(form), function (result) {
            show(target, result);
            if (form.hasAttribute('data-reload')) reload(document.querySelector(form.getAttribute('data-reload')));
        });
    });

    // Buttons with data-show="url" put the answer of the url (GET, or data-method, with the data-params JSON) into the
    // data-target element, else into the next one.
    document.addEventListener('click', function (event) {
        var button = event.target.closest && event.target.closest('button[data-show]');
        if (!button) return;
        var selector = button.getAttribute('data-target'), target = selector ? document.querySelector(selector) : button.nextElementSibling;
        send((button.getAttribute('data-method') || 'GET').toUpperCase(), button.getAttribute('data-show'), JSON.parse(button.getAttribute('data-params') || '{}'), function (result) {
            show(target, result);
        });
    });

    // The shell: "#/Controller/Action?x=1" is loaded into #content; "#/Name" opens the menu group of that name.
    function navigate() {
        var content = document.getElementById('content'), hash = window.location.hash.replace(/^#/, '');
        if (!content || !hash) return;
        hash = hash.replace(/^\//, '');
        var group = document.querySelector('[data-menu="' + hash + '"]');
        load('/' + (group ? group.getAttribute('data-view') : hash).replace(/^\//, ''), content);
    }

    window.addEventListener('hashchange', navigate);
    document.addEventListener('DOMContentLoaded', function () {
        init(document);
        navigate();
    });

    return { send: send, get: function (url, data, done) { send('GET', url, data, done); }, post: function (url, data, done) { send('POST', url, data, done); }, load: load, show: show, options: options, text: text, grid: grid, reload: reload };
})();
