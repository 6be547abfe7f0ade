var hidden = ['header', 'nav', 'footer'];
hidden.forEach(function (tag) { Array.prototype.forEach.call(document.getElementsByTagName(tag), function (element) { element.style.display = 'none'; }); });
