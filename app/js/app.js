// The page's side of the shell's messages: "ready" once loaded and "open-docs" from the How-to
// button go to the shell; each file of an "open-files" message is listed by name and shown.
const webview = window.chrome.webview;
const files = document.getElementById("files");
const viewer = document.getElementById("viewer");

webview.addEventListener("message", e => {
  if (e.data.type !== "open-files") return;
  for (const file of e.data.files) {
    const item = document.createElement("li");
    const button = document.createElement("button");
    button.type = "button";
    button.textContent = file.name;
    button.addEventListener("click", () => { viewer.src = file.url; });
    item.appendChild(button);
    files.appendChild(item);
    viewer.src = file.url;
  }
});

document.getElementById("howto").addEventListener("click", () => webview.postMessage({ type: "open-docs" }));
window.addEventListener("load", () => webview.postMessage({ type: "ready" }));
