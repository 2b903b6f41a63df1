/*
 * Expo360: the 360° viewer that rotator.html starts as new Expo360({xml, where}).
 * It reads settings.xml and does what its elements say: the frames under imagesPath at
 * viewWidth x viewHeight, a loading text, drag to turn (continuous_mode wraps, otherwise it stops
 * at the ends; reverse flips the direction; inertia and ease), autoplay at autoplaySpeed, the grab
 * cursor, wheel zoom up to maxZoom, the toolbar panel with its controls, and the hotspots of the
 * current frame with their tooltips. The build ships this one source as Expo360-1.js and
 * Expo360-2.js; continuous_mode in settings.xml tells the two uses apart.
 */
(function ($) {
    "use strict";

    // The settings readers are shared with the toolbar in buttons.js, which loads first.
    var text = Expo360Buttons.value, number = Expo360Buttons.number, rgba = Expo360Buttons.rgba;
    function flag(node, name) { return text(node, name, "false").toLowerCase() === "true"; }
    // The program's speed steps, as frame delays in milliseconds (the same as its animated GIF).
    var DELAYS = { "1.8": 100, "1.9": 80, "2": 60, "2.0": 60, "2.1": 40, "2.2": 20 };

    function Expo360(options) {
        this.where = $(options.where);
        this.frame = 0;
        this.position = 0;      // where the turn eases towards, in frames
        this.shown = 0;         // the eased position actually shown
        this.velocity = 0;
        this.zoom = 1;
        this.panX = 0;
        this.panY = 0;
        this.mode = "rotate";
        this.direction = 1;
        var self = this;
        $.ajax({ url: options.xml, dataType: "xml", cache: false })
            .done(function (xml) { self.setup($(xml).find("ProductViewer").first()); })
            .fail(function () {
                // The program's own preview runs in Internet Explorer, whose XMLHttpRequest can't
                // read a local file; its XML DOM can.
                if ("ActiveXObject" in window) {
                    var local = new window.ActiveXObject("Microsoft.XMLDOM");
                    local.async = false;
                    if (local.load(options.xml)) return self.setup($($.parseXML(local.xml)).find("ProductViewer").first());
                }
                self.where.text("settings.xml could not be read.");
            });
    }

    Expo360.prototype.setup = function (root) {
        var self = this, panel = root.children("panel"), loading = root.children("loading");
        this.settings = {
            width: number(root, "viewWidth", 400),
            height: number(root, "viewHeight", 300),
            ease: Math.max(1, number(root, "ease", 1)),
            inertia: number(root, "inertia", 0) > 0,
            grab: flag(root, "grab_hand_cursor"),
            wheelSpeed: number(root, "mouse_wheel_speed", 0.2),
            maxZoom: Math.max(1, number(root, "maxZoom", 1)),
            autoplay: flag(root, "autoplay"),
            delay: DELAYS[text(root, "autoplaySpeed", "2")] || 60,
            continuous: flag(root, "continuous_mode"),
            reverse: flag(root, "reverse"),
            tooltips: flag(root, "include_tooltips")
        };
        var s = this.settings, imagesPath = text(root, "imagesPath", "images/");
        this.controls = root.children("controls").children("control").map(function () { return $.trim($(this).text()); }).get();
        this.tips = {};
        root.children("tooltips_texts").children().each(function () { self.tips[this.nodeName] = $(this).text(); });
        this.tipStyle = root.children("tooltips");
        this.buttons = {};
        var hotspotsPath = text(root, "hotspotsImagesPath", "");
        root.children("hotspotsButtons").children("button").each(function () {
            var b = $(this);
            self.buttons[text(b, "id", "1")] = {
                out: hotspotsPath + text(b, "out", ""), over: hotspotsPath + text(b, "over", ""),
                width: number(b, "width", 40), height: number(b, "height", 40)
            };
        });
        this.images = root.children("images").children("image").map(function () {
            var image = $(this);
            return {
                src: imagesPath + image.attr("src"),
                hotspots: image.children("hotspot").map(function () {
                    var h = $(this);
                    return { button: text(h, "button_id", "1"), x: number(h, "x", 0), y: number(h, "y", 0), tooltip: text(h, "tooltip", "") };
                }).get()
            };
        }).get();

        this.view = $("<div/>").css({ position: "relative", width: s.width, height: s.height, overflow: "hidden",
            cursor: s.grab ? "grab" : "default", userSelect: "none", touchAction: "none" }).appendTo(this.where.empty());
        this.stage = $("<div/>").css({ position: "absolute", left: 0, top: 0, width: s.width, height: s.height,
            transformOrigin: "0 0" }).appendTo(this.view);
        this.frames = $.map(this.images, function (image) {
            return $("<img/>", { src: image.src, draggable: false }).css({ position: "absolute", left: 0, top: 0,
                width: s.width, height: s.height, display: "none" }).appendTo(self.stage)[0];
        });
        this.hotspotLayer = $("<div/>").css({ position: "absolute", left: 0, top: 0 }).appendTo(this.stage);
        this.tooltip = $("<div class=\"expo360-tooltip\"/>").css({ position: "absolute", display: "none", pointerEvents: "none",
            whiteSpace: "nowrap", zIndex: 3, color: text(this.tipStyle, "text_color", "#ffffff"),
            fontSize: number(this.tipStyle, "text_size", 12) + "px", fontFamily: text(this.tipStyle, "text_font", "sans-serif") + ", sans-serif",
            padding: number(this.tipStyle, "top_bottom_padding", 5) + "px " + number(this.tipStyle, "left_right_padding", 10) + "px",
            background: rgba(text(this.tipStyle, "background_color", "#666666"), number(this.tipStyle, "background_alpha", 1)),
            borderRadius: number(this.tipStyle, "round_corners", 5) }).appendTo(this.view);

        this.showLoading(loading);
        this.panel = Expo360Buttons.panel(this, panel);
        this.bindInput();
        this.show(0);
        this.playing = false;
        if (s.autoplay) this.play(true);
        window.setInterval(function () { self.tick(); }, 16);
    };

    Expo360.prototype.showLoading = function (loading) {
        var self = this, total = this.frames.length, loaded = 0;
        var template = text(loading, "loading_text", "Loading #span#loaded_images/total_images#spanEnd#");
        var box = $("<div class=\"expo360-loading\"/>").css({ position: "absolute", left: 0, top: 0, right: 0, bottom: 0, zIndex: 4,
            display: "flex", alignItems: "center", justifyContent: "center",
            background: rgba(text(loading, "background_color", "#000000"), number(loading, "background_alpha", 0.4)) }).appendTo(this.view);
        var label = $("<div/>").css({ padding: "6px 12px", color: text(loading, "text_color", "#BBBBBB"),
            fontSize: number(loading, "text_size", 16) + "px", fontFamily: text(loading, "text_font", "sans-serif") + ", sans-serif",
            borderRadius: number(loading, "text_background_round_corner", 5),
            background: rgba(text(loading, "text_background_color", "#666666"), number(loading, "text_background_alpha", 0.8)) }).appendTo(box);
        var spanColor = text(loading, "text_span_color", "#FFFFFF");
        function update() {
            var counts = "<span style=\"color:" + spanColor + "\">" + loaded + "/" + total + "</span>";
            label.html($("<div/>").text(template).html().replace(/#span#.*#spanEnd#/, counts));
            if (loaded >= total) box.remove();
        }
        $.each(this.frames, function (_, img) {
            if (img.complete && img.naturalWidth) loaded++;
            else $(img).one("load error", function () { loaded++; update(); });
        });
        update();
    };

    /** The frame index for a position: wrapped around in continuous mode, held at the ends otherwise. */
    Expo360.prototype.clamp = function (position) {
        var n = this.frames.length;
        if (this.settings.continuous) return ((Math.round(position) % n) + n) % n;
        return Math.max(0, Math.min(n - 1, Math.round(position)));
    };

    Expo360.prototype.show = function (index) {
        if (!this.frames.length) return;
        $(this.frames[this.frame]).hide();
        this.frame = index;
        $(this.frames[index]).show();
        this.showHotspots();
        if (this.panel) this.panel.update();
    };

    Expo360.prototype.goTo = function (frame) {
        if (!this.frames.length) return;
        this.position = this.shown = this.clamp(frame);
        this.velocity = 0;
        this.show(this.position);
    };

    Expo360.prototype.step = function (by) {
        var target = this.position + by * (this.settings.reverse ? -1 : 1);
        if (!this.settings.continuous) target = this.clamp(target);
        this.position = target;
        if (this.settings.ease <= 1) this.shown = target;
    };

    Expo360.prototype.tick = function () {
        var s = this.settings;
        if (!this.dragging && s.inertia && Math.abs(this.velocity) > 0.01) {
            this.step(this.velocity);
            this.velocity *= 0.92;
        }
        this.shown += (this.position - this.shown) / s.ease;
        if (Math.abs(this.position - this.shown) < 0.01) this.shown = this.position;
        var index = this.clamp(this.shown);
        if (index !== this.frame) this.show(index);
    };

    Expo360.prototype.play = function (on) {
        var self = this;
        window.clearInterval(this.timer);
        this.playing = on;
        if (on) this.timer = window.setInterval(function () {
            // Without continuous mode the turn swings back at either end.
            if (!self.settings.continuous) {
                var next = self.position + self.direction * (self.settings.reverse ? -1 : 1);
                if (next < 0 || next > self.frames.length - 1) self.direction = -self.direction;
            }
            self.step(self.direction);
        }, this.settings.delay);
        if (this.panel) this.panel.update();
    };

    Expo360.prototype.setZoom = function (zoom, atX, atY) {
        var s = this.settings, old = this.zoom;
        this.zoom = Math.max(1, Math.min(s.maxZoom, zoom));
        if (atX === undefined) { atX = s.width / 2; atY = s.height / 2; }
        // The point under the pointer stays put while the zoom changes.
        this.panX = atX - (atX - this.panX) * this.zoom / old;
        this.panY = atY - (atY - this.panY) * this.zoom / old;
        this.pan(0, 0);
        if (this.panel) this.panel.update();
    };

    Expo360.prototype.pan = function (dx, dy) {
        var s = this.settings;
        this.panX = Math.min(0, Math.max(s.width - s.width * this.zoom, this.panX + dx));
        this.panY = Math.min(0, Math.max(s.height - s.height * this.zoom, this.panY + dy));
        this.stage.css("transform", "translate(" + this.panX + "px," + this.panY + "px) scale(" + this.zoom + ")");
    };

    Expo360.prototype.bindInput = function () {
        var self = this, s = this.settings, last = null, lastMove = 0;
        // One drag across the view turns the product once round.
        var pixelsPerFrame = Math.max(2, s.width / Math.max(1, this.frames.length));
        var pointer = "vmousedown" in $.event.special ? ["vmousedown", "vmousemove", "vmouseup"] : ["mousedown", "mousemove", "mouseup"];
        this.view.on(pointer[0], function (e) {
            if ($(e.target).closest(".expo360-panel, .expo360-hotspot").length) return;
            self.dragging = true;
            self.velocity = 0;
            last = { x: e.pageX, y: e.pageY };
            if (s.grab) self.view.css("cursor", "grabbing");
            e.preventDefault();
        });
        $(document).on(pointer[1], function (e) {
            if (!self.dragging) return;
            var dx = e.pageX - last.x, dy = e.pageY - last.y;
            if (self.mode === "pan" || (self.zoom > 1 && e.shiftKey)) self.pan(dx, dy);
            else {
                var frames = -dx / pixelsPerFrame;
                self.step(frames);
                self.velocity = frames;
                lastMove = Date.now();
            }
            last = { x: e.pageX, y: e.pageY };
        }).on(pointer[2], function () {
            if (!self.dragging) return;
            self.dragging = false;
            if (Date.now() - lastMove > 80) self.velocity = 0;
            if (s.grab) self.view.css("cursor", "grab");
        });
        this.view.on("mousewheel", function (e) {
            var offset = self.view.offset();
            self.setZoom(self.zoom + (e.deltaY || 0) * s.wheelSpeed, e.pageX - offset.left, e.pageY - offset.top);
            e.preventDefault();
        });
    };

    Expo360.prototype.showHotspots = function () {
        var self = this, layer = this.hotspotLayer.empty(), image = this.images[this.frame];
        this.tooltip.hide();
        if (!image) return;
        $.each(image.hotspots, function (_, h) {
            var button = self.buttons[h.button] || { out: "", over: "", width: 40, height: 40 };
            var spot = $("<div class=\"expo360-hotspot\"/>").css({ position: "absolute", left: h.x - button.width / 2,
                top: h.y - button.height / 2, width: button.width, height: button.height, cursor: "pointer",
                borderRadius: "50%", border: "2px solid rgba(255,255,255,0.9)", background: "rgba(79,70,229,0.55)",
                backgroundImage: button.out ? "url(" + button.out + ")" : "none", backgroundSize: "100% 100%",
                boxSizing: "border-box" }).appendTo(layer);
            spot.on("mouseenter", function () {
                if (button.over) spot.css("background-image", "url(" + button.over + ")");
                if (!h.tooltip) return;
                var at = spot.position();
                self.tooltip.text(h.tooltip).css({ left: self.panX + (at.left + button.width) * self.zoom + 4,
                    top: self.panY + at.top * self.zoom }).fadeIn(150);
            }).on("mouseleave", function () {
                if (button.out) spot.css("background-image", "url(" + button.out + ")");
                self.tooltip.hide();
            });
        });
    };

    window.Expo360 = Expo360;
})(jQuery);
