// Polls api/state (relative to the page, so under the same secret key) and draws each widget's SVG
// at its position. The state is {"enabled": bool, "widgets": [{"id", "left", "top", "width",
// "height", "svg"}]}; a 304 answer keeps what is drawn.
(function () {
  "use strict";
  var scene = document.getElementById("scene");
  var etag = null;

  function draw(state) {
    var widgets = state && state.enabled && Array.isArray(state.widgets) ? state.widgets : [];
    var seen = {};
    widgets.forEach(function (widget) {
      var id = "w-" + String(widget.id);
      seen[id] = true;
      var element = document.getElementById(id);
      if (!element) {
        element = document.createElement("div");
        element.id = id;
        element.className = "widget";
        scene.appendChild(element);
      }
      element.style.left = (widget.left || 0) + "px";
      element.style.top = (widget.top || 0) + "px";
      element.style.width = (widget.width || 0) + "px";
      element.style.height = (widget.height || 0) + "px";
      if (element.getAttribute("data-svg") !== widget.svg) {
        element.setAttribute("data-svg", widget.svg || "");
        element.innerHTML = widget.svg || "";
      }
    });
    Array.prototype.slice.call(scene.children).forEach(function (element) {
      if (!seen[element.id]) scene.removeChild(element);
    });
  }

  function poll() {
    var headers = etag ? { "If-None-Match": etag } : {};
    fetch("api/state", { cache: "no-store", headers: headers })
      .then(function (response) {
        if (response.status === 304) return null;
        if (!response.ok) throw new Error("HTTP " + response.status);
        etag = response.headers.get("ETag");
        return response.json();
      })
      .then(function (state) { if (state) draw(state); })
      .catch(function () { etag = null; })
      .then(function () { setTimeout(poll, 100); });
  }

  poll();
}());
