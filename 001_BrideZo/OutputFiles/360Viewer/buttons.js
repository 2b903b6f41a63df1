/*
 * The viewer's toolbar: the <panel> of settings.xml with a button for each <control> (rotate,
 * pan, zoom-slider, left, autoplay, right), shown always or while the pointer is over the viewer.
 * Each button wears its picture from ui_folder with a glyph over it.
 */
var Expo360Buttons = (function ($) {
    "use strict";

    function value(node, name, fallback) {
        var found = node.children(name).first();
        return found.length ? $.trim(found.text()) : fallback;
    }
    function number(node, name, fallback) {
        var parsed = parseFloat(value(node, name, ""));
        return isNaN(parsed) ? fallback : parsed;
    }
    function rgba(color, alpha) {
        var hex = (color || "#666666").replace("#", "");
        return "rgba(" + parseInt(hex.substr(0, 2), 16) + "," + parseInt(hex.substr(2, 2), 16) + "," +
            parseInt(hex.substr(4, 2), 16) + "," + alpha + ")";
    }

    function panel(viewer, node) {
        var s = viewer.settings, folder = value(node, "ui_folder", "js/ui_images/");
        var width = number(node, "width", s.width - 20), height = number(node, "height", 30);
        var yOffset = number(node, "yOffset", -40);
        var bar = $("<div class=\"expo360-panel\"/>").css({
            position: "absolute", zIndex: 2, height: height, width: width, boxSizing: "border-box",
            left: (s.width - width) / 2 + number(node, "xOffset", 0),
            top: yOffset < 0 ? s.height + yOffset : yOffset,
            display: "flex", alignItems: "center", justifyContent: "center",
            padding: "0 " + number(node, "buttons_side_margin", 10) + "px",
            background: rgba(value(node, "background_color", "#666666"), number(node, "background_alpha", 0.4)),
            borderRadius: number(node, "round_corners", 7)
        }).appendTo(viewer.view);
        var buttonWidth = Math.max(24, number(node, "buttons_width", 30)), buttonHeight = number(node, "buttons_height", 30);
        var parts = {};

        function button(name, glyph, tip, action) {
            var b = $("<div class=\"expo360-button expo360-" + name + "\"/>").attr("title", s.tooltips ? tip || "" : "")
                .css({ width: buttonWidth, height: buttonHeight, lineHeight: buttonHeight + "px", textAlign: "center",
                    color: "#ffffff", cursor: "pointer", fontSize: Math.round(buttonHeight * 0.5) + "px",
                    backgroundImage: "url(" + folder + name + ".png)", backgroundSize: "100% 100%", userSelect: "none" })
                .text(glyph).appendTo(bar);
            b.on("click", function (e) { action(); e.preventDefault(); });
            return b;
        }

        $.each(viewer.controls, function (_, control) {
            switch (control) {
                case "left": parts.left = button("left", "\u25C0", viewer.tips.rotate_left, function () { viewer.play(false); viewer.step(-1); }); break;
                case "right": parts.right = button("right", "\u25B6", viewer.tips.rotate_right, function () { viewer.play(false); viewer.step(1); }); break;
                case "autoplay": parts.autoplay = button("autoplay", "\u25B6", viewer.tips.play, function () { viewer.play(!viewer.playing); }); break;
                case "rotate": parts.rotate = button("rotate", "\u27F2", viewer.tips.rotate, function () { viewer.mode = "rotate"; update(); }); break;
                case "pan": parts.pan = button("pan", "\u2725", viewer.tips.pan, function () { viewer.mode = "pan"; update(); }); break;
                case "zoom-slider":
                    parts.zoom = $("<input type=\"range\" class=\"expo360-zoom\" min=\"1\" step=\"0.01\"/>")
                        .attr({ max: s.maxZoom, title: s.tooltips ? viewer.tips.zoom_slider || "" : "" })
                        .css({ flex: "1 1 auto", minWidth: 40, margin: "0 8px", height: number(node, "slider_height", 6) })
                        .appendTo(bar).on("input change", function () { viewer.setZoom(parseFloat(this.value)); });
                    break;
            }
        });

        if (value(node, "show", "always") === "roll_over") {
            bar.hide();
            viewer.view.on("mouseenter", function () { bar.stop(true, true).fadeIn(200); })
                .on("mouseleave", function () { bar.stop(true, true).fadeOut(200); });
        }

        function update() {
            if (parts.autoplay) parts.autoplay.text(viewer.playing ? "\u275A\u275A" : "\u25B6")
                .attr("title", s.tooltips ? (viewer.playing ? viewer.tips.pause : viewer.tips.play) || "" : "");
            if (parts.zoom) parts.zoom.val(viewer.zoom);
            if (parts.rotate) parts.rotate.css("opacity", viewer.mode === "rotate" ? 1 : 0.5);
            if (parts.pan) parts.pan.css("opacity", viewer.mode === "pan" ? 1 : 0.5);
        }
        update();
        return { update: update };
    }

    return { panel: panel, value: value, number: number, rgba: rgba };
})(jQuery);
