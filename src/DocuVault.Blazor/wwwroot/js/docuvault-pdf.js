// window.docuVaultPdf: the browser side of PdfAnnotator (pdf.js viewer and field placement) and of the
// signing page's signature pads (signature_pad). Field boxes keep X, Y, Width and Height in PDF units at
// scale 1, measured from the page's top-left corner, and are drawn over the page on the same canvas.
(function () {
    const scriptUrl = document.currentScript.src;
    const libUrl = path => new URL('../lib/' + path, scriptUrl).href;

    const typeIds = { Signature: 1, Date: 2, Initials: 3, TextField: 4 };
    const colors = { Signature: '#2563eb', Date: '#059669', Initials: '#7c3aed', TextField: '#d97706' };
    const sizes = { Signature: [160, 50], Date: [110, 24], Initials: [70, 40], TextField: [160, 24] };

    let pdfjs = null;
    let pdfDoc = null;
    let dotNetRef = null;
    let currentPage = 1;
    let renderCount = 0;
    let pageImage = null; // offscreen canvas with the current page, rendered at pageScale
    let pageScale = 1;
    let annotations = [];
    let selectedKey = null;
    let drawingMode = null;
    let assignee = { id: '', name: '' };
    let lastTempId = 0;
    const pads = {};

    const keyOf = a => (a.Id > 0 ? 'id' + a.Id : 'tmp' + a.TempId);

    function loadPdfJs() {
        pdfjs ??= import(libUrl('pdfjs/pdf.min.mjs')).then(lib => {
            lib.GlobalWorkerOptions.workerSrc = libUrl('pdfjs/pdf.worker.min.mjs');
            return lib;
        });
        return pdfjs;
    }

    function draw(canvas) {
        if (!canvas || !pageImage) return;
        const ctx = canvas.getContext('2d');
        ctx.drawImage(pageImage, 0, 0);
        for (const a of annotations) {
            if (a.PageNumber !== currentPage) continue;
            const color = colors[a.FieldType] || '#6b7280';
            const x = a.X * pageScale, y = a.Y * pageScale;
            const w = a.Width * pageScale, h = a.Height * pageScale;
            ctx.fillStyle = color + '26';
            ctx.fillRect(x, y, w, h);
            ctx.strokeStyle = color;
            ctx.lineWidth = keyOf(a) === selectedKey ? 3 : 1.5;
            ctx.strokeRect(x, y, w, h);
            ctx.fillStyle = color;
            ctx.font = `${Math.max(9, Math.round(11 * pageScale))}px sans-serif`;
            ctx.textBaseline = 'top';
            const text = (a.Label || a.FieldType) + (a.AssignedToName ? ' • ' + a.AssignedToName : '');
            ctx.fillText(text, x + 4, y + 3, Math.max(0, w - 8));
        }
    }

    function onCanvasClick(e) {
        const canvas = e.currentTarget;
        if (!pageImage) return;
        const rect = canvas.getBoundingClientRect();
        const x = (e.clientX - rect.left) * (canvas.width / rect.width) / pageScale;
        const y = (e.clientY - rect.top) * (canvas.height / rect.height) / pageScale;

        const hit = annotations.filter(a => a.PageNumber === currentPage &&
            x >= a.X && x <= a.X + a.Width && y >= a.Y && y <= a.Y + a.Height).pop();
        if (hit) {
            selectedKey = keyOf(hit);
            draw(canvas);
            dotNetRef?.invokeMethodAsync('OnAnnotationSelected', JSON.stringify(hit));
            return;
        }
        if (!drawingMode) return;

        const [w, h] = sizes[drawingMode] || sizes.Signature;
        const pageW = pageImage.width / pageScale, pageH = pageImage.height / pageScale;
        lastTempId = Math.max(Date.now(), lastTempId + 1);
        annotations.push({
            Id: 0,
            TempId: lastTempId,
            FieldType: drawingMode,
            FieldTypeId: typeIds[drawingMode] || 1,
            PageNumber: currentPage,
            X: Math.min(Math.max(0, x - w / 2), Math.max(0, pageW - w)),
            Y: Math.min(Math.max(0, y - h / 2), Math.max(0, pageH - h)),
            Width: w,
            Height: h,
            AssignedToUserId: assignee.id || null,
            AssignedToName: assignee.name || null,
            Label: drawingMode,
            IsRequired: true
        });
        draw(canvas);
        dotNetRef?.invokeMethodAsync('OnAnnotationsChanged', JSON.stringify(annotations));
    }

    window.docuVaultPdf = {
        scale: 0.6,

        async initPdfViewer(canvasId, url, dotNet) {
            dotNetRef = dotNet;
            annotations = [];
            selectedKey = null;
            drawingMode = null;
            pageImage = null;
            this.scale = 0.6;
            const lib = await loadPdfJs();
            pdfDoc?.destroy();
            pdfDoc = await lib.getDocument(url).promise;
            await this.renderPage(canvasId, 1);
            return pdfDoc.numPages;
        },

        async renderPage(canvasId, page) {
            if (!pdfDoc) return currentPage;
            currentPage = Math.min(Math.max(1, page || 1), pdfDoc.numPages);
            const ticket = ++renderCount;
            const scale = this.scale;
            const pdfPage = await pdfDoc.getPage(currentPage);
            const viewport = pdfPage.getViewport({ scale });
            const image = document.createElement('canvas');
            image.width = Math.floor(viewport.width);
            image.height = Math.floor(viewport.height);
            await pdfPage.render({ canvas: image, viewport }).promise;
            // A later call has started meanwhile: its page wins.
            if (ticket !== renderCount) return currentPage;
            const canvas = document.getElementById(canvasId);
            if (canvas) {
                canvas.width = image.width;
                canvas.height = image.height;
            }
            pageImage = image;
            pageScale = scale;
            draw(canvas);
            return currentPage;
        },

        prevPage(canvasId) {
            return this.renderPage(canvasId, currentPage - 1);
        },

        nextPage(canvasId) {
            return this.renderPage(canvasId, currentPage + 1);
        },

        goToPage(canvasId, page) {
            return this.renderPage(canvasId, page);
        },

        setDrawingMode(mode) {
            drawingMode = mode || null;
        },

        handleCanvasClick(canvasId, assignToUserId, assignToName) {
            assignee = { id: assignToUserId || '', name: assignToName || '' };
            const canvas = document.getElementById(canvasId);
            if (canvas && !canvas.docuVaultClick) {
                canvas.docuVaultClick = true;
                canvas.addEventListener('click', onCanvasClick);
            }
        },

        loadAnnotations(json, canvasId) {
            annotations = JSON.parse(json || '[]') || [];
            draw(document.getElementById(canvasId));
        },

        getAnnotations() {
            return JSON.stringify(annotations);
        },

        initSignaturePad(id) {
            const canvas = document.getElementById(id);
            if (!canvas) return;
            if (pads[id]?.canvas === canvas) {
                pads[id].clear();
                return;
            }
            pads[id]?.off();
            // The canvas is stretched by CSS; its buffer is matched to the shown size so strokes land under the pointer.
            const width = canvas.offsetWidth, height = canvas.offsetHeight;
            if (width > 0) {
                const ratio = Math.max(window.devicePixelRatio || 1, 1);
                canvas.width = width * ratio;
                canvas.height = height * ratio;
                canvas.getContext('2d').scale(ratio, ratio);
            }
            pads[id] = new SignaturePad(canvas);
        },

        isSignaturePadEmpty(id) {
            return !pads[id] || pads[id].isEmpty();
        },

        getSignatureData(id) {
            return pads[id] ? pads[id].toDataURL() : '';
        },

        clearSignaturePad(id) {
            pads[id]?.clear();
        }
    };
})();
