// Runs the served page's script in node against a bare stand-in for the browser's document,
// presses the first button once the page shows one, and prints the buttons two polls later.
const base = process.argv[2];
const served = fetch;
globalThis.fetch = (path, init) => served(new URL(path, base), init);
globalThis.location = {};
function element() {
  return {
    children: [], style: {},
    classList: { add() {}, remove() {}, toggle() {}, contains() { return false; } },
    set innerHTML(html) { this.children = []; },
    appendChild(child) { this.children.push(child); },
    append(...children) { this.children.push(...children); },
    querySelectorAll() { return this.children; },
  };
}
const byId = {};
globalThis.document = { body: element(), createElement: element, getElementById: (id) => byId[id] || (byId[id] = element()) };
const later = (ms) => new Promise((done) => setTimeout(done, ms));

(async () => {
  const page = await (await served(base)).text();
  (0, eval)(page.split("<script>")[1].split("</script>")[0]);
  const actions = document.getElementById("actions");
  while (!actions.children.length) await later(100);
  await actions.children[0].onclick();
  await later(2500);
  console.log(actions.children.map((b) => b.children[0].textContent + (b.disabled ? " (disabled)" : "")).join(", "));
  process.exit(0);
})();
