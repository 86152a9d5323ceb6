/*
 * Builds one JavaScript expression that drives an open Gemini web page from a job payload and
 * resolves to a JSON string. The C# side only serializes the payload and splices it into a fixed
 * async script. The script's final try block picks the job: a master prompt with a followupPrompts
 * array runs the campaign flow, a master prompt alone runs the multi-image flow, a non-empty
 * prompts array runs the batch flow, and anything else runs a single prompt. Each flow prepares
 * the page, switches to image mode, submits the composer text and collects new images as data
 * URLs. Errors come back as JSON holding a message and page diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

/// <summary>
/// Holds no fields or state, so each call builds a fresh script that depends only on the payload
/// passed in.
/// </summary>
internal static class GeminiScriptBuilder
{
    /// <summary>
    /// Inside the script, the payload keys read are promptText, masterPromptText, prompts,
    /// followupPrompts and expectedImages (default 5, at least 1). Also read are referenceImages,
    /// each with dataUrl, name and type, of which only the first two become files, plus
    /// startNewChat, attachReferences, targetWidth and targetHeight (defaults 410 and 230). The
    /// target size sets which image shapes count. For example, 410/230 ≈ 1.78 gives a minimum ratio
    /// of max(1.25, 1.33) = 1.33 and a maximum of 2.23, so a 1024×576 frame (1.78) is kept and a
    /// square one (1.0) is skipped.
    /// </summary>
    public static string BuildRunPromptExpression(Dictionary<string, object> payload)
    {
        // Raising MaxJsonLength matters because the serializer's default limit makes Serialize
        // throw once the output grows past it. Base64 data URLs of reference images can easily
        // pass that limit. The JSON text is also a valid JavaScript object literal, so it can be
        // pasted straight into the script as the payload constant.
        string payloadJson = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Serialize(payload);
        // This is a C# verbatim string, so each doubled quote inside it becomes a single double
        // quote in the emitted JavaScript, as in the data-test-id selectors, while backslash
        // sequences pass through unchanged. New images are found by fingerprint: a set taken just
        // before submission is removed from each later poll. waitForGeneratedImages returns when
        // enough shape-passing candidates stay identical over two polls 700 ms apart, or when any
        // candidates stay identical over four polls. It extends its deadline by 30 seconds, once
        // only, if a stop button is showing with under 1.5 seconds left.
        string script = @"(async function () {
const payload = " + payloadJson + @";
const IMAGE_WAIT_MS = 60000;
const IMAGE_BUSY_EXTENSION_MS = 30000;
const SHORT_WAIT_MS = 500;
const TARGET_WIDTH = Math.max(1, Number(payload.targetWidth || 410));
const TARGET_HEIGHT = Math.max(1, Number(payload.targetHeight || 230));
const TARGET_RATIO = TARGET_WIDTH / TARGET_HEIGHT;
const MIN_IMAGE_RATIO = Math.max(1.25, TARGET_RATIO - 0.45);
const MAX_IMAGE_RATIO = TARGET_RATIO + 0.45;

async function runPromptJob(input) {
  if (!input || !input.promptText) {
    throw new Error('Missing prompt payload.');
  }

  const shouldStartNewChat = input.startNewChat !== false;
  const shouldAttachReferences = input.attachReferences !== false;

  await ensureGeminiPageReady();
  await ensureInteractiveHomeReadyStable();
  await maybeSwitchToImageModeStable();
  await maybeEnsureImageFastModeStable();
  if (shouldStartNewChat) {
    await maybeStartNewChatStable();
    await sleep(900);
  }
  await sleep(SHORT_WAIT_MS);

  let composer = await waitForActiveComposer(30000);

  if (shouldAttachReferences && Array.isArray(input.referenceImages) && input.referenceImages.length > 0) {
    try {
      await attachReferenceImages(input.referenceImages);
      await sleep(900);
      composer = await waitForActiveComposer(15000);
    } catch (error) {
    }
  }

  const beforeFingerprints = new Set(getAllGeneratedImageCandidates().map(function(item){ return item.fingerprint; }));

  await setComposerText(composer, input.promptText);
  await sleep(250);
  await submitPromptRobust(composer, input.promptText);

  const generated = await waitForGeneratedImages(beforeFingerprints, IMAGE_WAIT_MS);
  if (!generated.length) {
    throw new Error('Gemini did not return a new image before timeout.');
  }

  const primaryImage = generated[0];
  if (primaryImage.element && primaryImage.element.scrollIntoView) {
    primaryImage.element.scrollIntoView({ block: 'center', inline: 'center' });
    await sleep(300);
  }
  await waitFor(function(){
    return primaryImage.element
      && primaryImage.element.complete
      && (primaryImage.element.naturalWidth || 0) > 200
      && (primaryImage.element.naturalHeight || 0) > 100;
  }, 6000);
  const renderedDataUrl = await extractRenderedImageDataUrl(primaryImage);

  return {
    image: {
      originalSrc: primaryImage.src,
      src: renderedDataUrl,
      width: primaryImage.width,
      height: primaryImage.height
    }
  };
}

async function runPromptWithRetry(input) {
  try {
    return await runPromptJob(input);
  } catch (error) {
    await sleep(600);
    return await runPromptJob(Object.assign({}, input, {
      referenceImages: [],
      attachReferences: false,
      startNewChat: true
    }));
  }
}

async function runMasterPromptJob(input) {
  if (!input || !input.masterPromptText) {
    throw new Error('Missing master prompt payload.');
  }

  await ensureGeminiPageReady();
  await ensureInteractiveHomeReadyStable();
  await maybeSwitchToImageModeStable();
  await maybeEnsureImageFastModeStable();
  await sleep(SHORT_WAIT_MS);

  let composer = await waitForActiveComposer(30000);
  if (Array.isArray(input.referenceImages) && input.referenceImages.length > 0) {
    try {
      await attachReferenceImages(input.referenceImages);
      await sleep(900);
      composer = await waitForActiveComposer(15000);
    } catch (error) {
    }
  }

  const expectedCount = Math.max(1, Number(input.expectedImages || 5));
  const beforeFingerprints = new Set(getAllGeneratedImageCandidates().map(function(item){ return item.fingerprint; }));
  await setComposerText(composer, input.masterPromptText);
  await sleep(250);
  await submitPromptRobust(composer, input.masterPromptText);

  const generated = await waitForGeneratedImages(beforeFingerprints, IMAGE_WAIT_MS, expectedCount);
  if (!generated.length) {
    throw new Error('Gemini did not return any new image before timeout.');
  }

  const images = [];
  for (const item of generated.slice(0, expectedCount)) {
    if (item.element && item.element.scrollIntoView) {
      item.element.scrollIntoView({ block: 'center', inline: 'center' });
      await sleep(120);
    }
    const dataUrl = await extractRenderedImageDataUrl(item);
    images.push({
      originalSrc: item.src,
      src: dataUrl,
      width: item.width,
      height: item.height
    });
  }

  return { images: images };
}

async function runCampaignJob(input) {
  if (!input || !input.masterPromptText) {
    throw new Error('Missing campaign payload.');
  }

  await ensureGeminiPageReady();
  await ensureInteractiveHomeReadyStable();
  await maybeSwitchToImageModeStable();
  await maybeEnsureImageFastModeStable();
  await sleep(SHORT_WAIT_MS);

  let composer = await waitForActiveComposer(30000);
  if (Array.isArray(input.referenceImages) && input.referenceImages.length > 0) {
    try {
      await attachReferenceImages(input.referenceImages);
      await sleep(900);
      composer = await waitForActiveComposer(15000);
    } catch (error) {
    }
  }

  const expectedCount = Math.max(1, Number(input.expectedImages || 5));
  const followupPrompts = Array.isArray(input.followupPrompts) ? input.followupPrompts : [];
  const images = [];

  const beforeFingerprints = new Set(getAllGeneratedImageCandidates().map(function(item){ return item.fingerprint; }));
  await setComposerText(composer, input.masterPromptText);
  await sleep(250);
  await submitPromptRobust(composer, input.masterPromptText);

  const firstWave = await waitForGeneratedImages(beforeFingerprints, 35000, expectedCount);
  for (const item of firstWave.slice(0, expectedCount)) {
    if (item.element && item.element.scrollIntoView) {
      item.element.scrollIntoView({ block: 'center', inline: 'center' });
      await sleep(120);
    }
    const dataUrl = await extractRenderedImageDataUrl(item);
    images.push({
      originalSrc: item.src,
      src: dataUrl,
      width: item.width,
      height: item.height
    });
  }

  await waitForGenerationToFinish(65000);

  while (images.length < expectedCount) {
    const nextIndex = images.length;
    const followupText = followupPrompts[nextIndex] || ('Continue the same campaign and generate only Image ' + (nextIndex + 1) + ' now. Return one standalone image only.');
    let nextImage = null;

    for (let attempt = 0; attempt < 2 && !nextImage; attempt += 1) {
      await waitForGenerationToFinish(65000);
      composer = await waitForActiveComposer(30000);
      const seen = new Set(getAllGeneratedImageCandidates().map(function(item){ return item.fingerprint; }));
      await setComposerText(composer, followupText);
      await sleep(250);
      await submitPromptRobust(composer, followupText);
      const generated = await waitForGeneratedImages(seen, 75000, 1);
      if (generated.length) {
        nextImage = generated[0];
      } else {
        await sleep(900);
      }
    }

    if (!nextImage) {
      break;
    }

    if (nextImage.element && nextImage.element.scrollIntoView) {
      nextImage.element.scrollIntoView({ block: 'center', inline: 'center' });
      await sleep(120);
    }
    const nextDataUrl = await extractRenderedImageDataUrl(nextImage);
    images.push({
      originalSrc: nextImage.src,
      src: nextDataUrl,
      width: nextImage.width,
      height: nextImage.height
    });
  }

  return { images: images };
}

async function runBatchJob(input) {
  if (!input || !Array.isArray(input.prompts) || !input.prompts.length) {
    throw new Error('Missing prompt batch payload.');
  }

  await ensureGeminiPageReady();
  const results = [];
  for (let index = 0; index < input.prompts.length; index += 1) {
    try {
      const single = await runPromptWithRetry({
        promptText: input.prompts[index],
        referenceImages: input.referenceImages || [],
        startNewChat: true,
        attachReferences: true
      });
      results.push({
        status: 'done',
        image: single.image
      });
    } catch (error) {
      results.push({
        status: 'error',
        error: error && error.message ? error.message : String(error),
        diagnostics: collectDiagnostics()
      });
    }
    await sleep(250);
  }

  return { results: results };
}

async function ensureGeminiPageReady() {
  if (!/gemini\.google\.com/.test(location.hostname)) {
    throw new Error('Current tab is not on gemini.google.com.');
  }

  await waitFor(function(){
    return document.readyState === 'complete' || document.readyState === 'interactive';
  }, 15000);
}

async function ensureInteractiveHomeReadyStable() {
  const isReady = function() {
    return !!document.querySelector('button.card-zero-state')
      || !!document.querySelector('button[data-test-id=""bard-mode-menu-button""]')
      || !!findImageModeButtonStable()
      || !!findToolboxButtonStable();
  };

  if (await waitFor(isReady, 2500)) {
    return;
  }

  const proButton = findClickable(/\bPRO\b|\bPro\b/i, 40)
    || document.querySelector('button[data-test-id=""bard-mode-menu-button""]');

  if (proButton) {
    safelyClick(proButton);
    await sleep(1500);
  }

  await waitFor(isReady, 10000);
}

async function maybeSwitchToImageModeStable() {
  if (isImageModeActiveStable()) {
    return;
  }

  let button = findImageModeButtonStable();
  if (button) {
    safelyClick(button);
    await sleep(1200);
    if (isImageModeActiveStable()) {
      return;
    }
  }

  const toolboxButton = findToolboxButtonStable();
  if (toolboxButton) {
    safelyClick(toolboxButton);
    await sleep(1000);
  }

  button = await waitFor(function() {
    return findImageModeButtonStable();
  }, 5000);

  if (button) {
    safelyClick(button);
    await sleep(1400);
  }

  await waitFor(function() {
    return isImageModeActiveStable();
  }, 6000);
}

async function maybeEnsureImageFastModeStable() {
  const modeButton = findModeSelectorButtonStable();
  if (!modeButton) {
    return;
  }

  const modeLabel = getElementLabel(modeButton);
  if (/\bflash\b|\bquick\b/i.test(modeLabel) && !/\bpro\b|\bthinking\b/i.test(modeLabel)) {
    return;
  }

  safelyClick(modeButton);
  await waitFor(function() {
    return !!findModeMenuItemStable(/2(?:\.\d+)?\s*Flash|Gemini\s*Flash|\bFlash\b|\bQuick\b/i);
  }, 5000);

  const fastOption = findModeMenuItemStable(/2(?:\.\d+)?\s*Flash|Gemini\s*Flash|\bFlash\b|\bQuick\b/i);
  if (fastOption) {
    safelyClick(fastOption);
    await waitFor(function() {
      const activeModeButton = findModeSelectorButtonStable();
      const activeModeLabel = activeModeButton ? getElementLabel(activeModeButton) : '';
      return /\bflash\b|\bquick\b/i.test(activeModeLabel) && !/\bpro\b|\bthinking\b/i.test(activeModeLabel);
    }, 5000);
    await sleep(600);
    return;
  }

  const closeByModeButton = findModeSelectorButtonStable();
  if (closeByModeButton) {
    safelyClick(closeByModeButton);
    await sleep(300);
  }
}

async function maybeStartNewChatStable() {
  const newChatButton = findClickable(/new chat|new conversation|new prompt|\u53d1\u8d77\u65b0\u5bf9\u8bdd/i, 48);
  if (!newChatButton) {
    return;
  }

  safelyClick(newChatButton);
  await sleep(1000);
}

function findImageModeButtonStable() {
  const candidates = collectClickableElements()
    .filter(function(element){
      if (!isVisible(element)) return false;
      const label = getElementLabel(element);
      if (!label || label.length > 80) return false;
      if (/deselect|cancel selection|\u53d6\u6d88\u9009\u62e9/i.test(label)) return false;
      return /\u5236\u4f5c\u56fe\u7247|create images?|image generation|generate image|create image/i.test(label);
    })
    .map(function(element){
      const label = getElementLabel(element);
      const rect = element.getBoundingClientRect();
      let score = 0;
      if (element instanceof HTMLButtonElement) score += 100;
      if (element.getAttribute('role') === 'button') score += 80;
      if (/card-zero-state/.test(String(element.className || ''))) score += 60;
      if (/^\u5236\u4f5c\u56fe\u7247$/.test(label) || /^create images?$/i.test(label)) score += 40;
      if (/按钮|button/i.test(label)) score += 20;
      score -= label.length;
      score += Math.max(0, 200 - Math.abs((rect.top || 0) - 520) * 0.2);
      return { element: element, score: score };
    })
    .sort(function(left, right){ return right.score - left.score; });

  return candidates.length ? candidates[0].element : null;
}

function isImageModeActiveStable() {
  const activeToggle = findClickable(/\u53d6\u6d88\u9009\u62e9.*\u5236\u4f5c\u56fe\u7247|deselect.*create images?|cancel selection.*create images?/i, 180);
  if (activeToggle) {
    return true;
  }

  return collectClickableElements().some(function(element) {
    if (!isVisible(element)) return false;
    const label = getElementLabel(element);
    if (!label || label.length > 180) return false;
    return /\u5236\u4f5c\u56fe\u7247|create images?|image generation|generate image/i.test(label)
      && /cancel selection|deselect|\u53d6\u6d88\u9009\u62e9|\u5df2\u9009\u62e9|selected/i.test(label);
  });
}

function findToolboxButtonStable() {
  const explicit = collectClickableElements()
    .filter(function(element) {
      if (!isVisible(element)) return false;
      return /toolbox-drawer-button/i.test(String(element.className || ''));
    })
    .map(function(element) {
      return { element: element, score: 200 };
    });

  const labeled = collectClickableElements()
    .filter(function(element) {
      if (!isVisible(element)) return false;
      const label = getElementLabel(element);
      if (!label || label.length > 80) return false;
      return /\u5de5\u5177|tools?|toolbox/i.test(label);
    })
    .map(function(element) {
      const rect = element.getBoundingClientRect();
      let score = 0;
      if (element instanceof HTMLButtonElement) score += 100;
      if (element.getAttribute('role') === 'button') score += 60;
      score += Math.max(0, 220 - Math.abs((rect.top || 0) - (window.innerHeight - 140)) * 0.4);
      return { element: element, score: score };
    });

  const candidates = explicit.concat(labeled).sort(function(left, right) { return right.score - left.score; });
  return candidates.length ? candidates[0].element : null;
}

function findModeSelectorButtonStable() {
  const explicit = document.querySelector('button[data-test-id=""bard-mode-menu-button""]');
  if (explicit && isVisible(explicit)) {
    return explicit;
  }

  const candidates = collectClickableElements()
    .filter(function(element){
      if (!isVisible(element)) return false;
      const label = getElementLabel(element);
      if (!label || label.length > 120) return false;
      return /mode selector|\bpro\b|\bquick\b/i.test(label);
    })
    .map(function(element){
      const label = getElementLabel(element);
      const rect = element.getBoundingClientRect();
      let score = 0;
      if (element instanceof HTMLButtonElement) score += 120;
      if (/mode selector/i.test(label)) score += 100;
      if (/^\s*pro\b/i.test(label) || /^\s*flash\b/i.test(label) || /^\s*quick\b/i.test(label)) score += 80;
      if (/input-area-switch|model-picker|trailing-actions-wrapper/.test(String(element.className || ''))) score += 60;
      score += Math.max(0, 250 - Math.abs((rect.top || 0) - 650) * 0.4);
      return { element: element, score: score };
    })
    .sort(function(left, right){ return right.score - left.score; });

  return candidates.length ? candidates[0].element : null;
}

function findModeMenuItemStable(pattern) {
  const candidates = collectDeepElements(document)
    .filter(function(element) {
      if (!(element instanceof HTMLElement)) return false;
      if (!isVisible(element)) return false;
      if (!(element instanceof HTMLButtonElement) && element.getAttribute('role') !== 'menuitem') return false;
      const label = getElementLabel(element);
      if (!label || label.length > 120) return false;
      if (/mode selector/i.test(label)) return false;
      return pattern.test(label);
    })
    .map(function(element) {
      const label = getElementLabel(element);
      let score = 0;
      if (element instanceof HTMLButtonElement) score += 100;
      if (element.getAttribute('role') === 'menuitem') score += 80;
      if (/bard-mode-list-button|mat-mdc-menu-item/.test(String(element.className || ''))) score += 140;
      score += Math.max(0, 80 - label.length);
      return { element: element, score: score };
    })
    .sort(function(left, right) { return right.score - left.score; });

  return candidates.length ? candidates[0].element : null;
}

async function ensureInteractiveHomeReady() {
  const isReady = function() {
    return !!document.querySelector('button.card-zero-state')
      || !!document.querySelector('button[data-test-id=""bard-mode-menu-button""]')
      || !!findClickable(/制作图片|create images?|创作音乐|帮我学习|创作视频/i, 120);
  };

  if (await waitFor(isReady, 2500)) {
    return;
  }

  const proButton = findClickable(/\bPRO\b|\bPro\b/i, 40)
    || document.querySelector('button[data-test-id=""bard-mode-menu-button""]');

  if (proButton) {
    safelyClick(proButton);
    await sleep(1500);
  }

  await waitFor(isReady, 10000);
}

async function maybeSwitchToImageMode() {
  const patterns = [
    /制作图片/i,
    /create images?/i,
    /image generation/i,
    /generate image/i,
    /create image/i,
    /images?$/i,
    /图片生成/i,
    /^图片$/i,
    /^图像$/i
  ];

  for (const pattern of patterns) {
    const button = findClickable(pattern, 120);
    if (button) {
      safelyClick(button);
      await sleep(900);
      return;
    }
  }
}

async function maybeSelectThinkingMode() {
  const modeButton = document.querySelector('button[data-test-id=""bard-mode-menu-button""]')
    || findClickable(/mode selector|thinking|pro/i, 80);

  if (!modeButton) {
    return;
  }

  safelyClick(modeButton);
  await sleep(900);

  const thinkingOption = findClickable(/thinking with 3 pro|thinking/i, 120);
  if (thinkingOption) {
    safelyClick(thinkingOption);
    await sleep(900);
  }
}

async function maybeStartNewChat() {
  const newChatButton = findClickable(/new chat|new conversation|new prompt/i, 48);
  if (!newChatButton) {
    return;
  }

  safelyClick(newChatButton);
  await sleep(1000);
}

async function attachReferenceImages(referenceImages) {
  const files = buildReferenceFiles(referenceImages);
  if (!files.length) {
    return;
  }

  const composer = findComposer();
  if (composer) {
    composer.focus();
    await sleep(300);
  }

  if (await tryAttachByFileInput(files)) {
    return;
  }

  if (await tryAttachByPasteOrDrop(files)) {
    return;
  }

  throw new Error('Could not find Gemini image upload input.');
}

function buildReferenceFiles(referenceImages) {
  const files = [];
  for (const image of referenceImages) {
    files.push(dataUrlToFile(image.dataUrl, image.name, image.type));
  }
  return files.slice(0, 2);
}

async function tryAttachByFileInput(files) {
  let fileInput = findFileInput();
  if (!fileInput) {
    const attachButton = findUploadButton(findComposer());
    if (attachButton) {
      safelyClick(attachButton);
      await sleep(600);
    }

    fileInput = findFileInput();
    if (!fileInput) {
      const addFileButton = findClickable(/添加文件|add file|upload from computer|upload file|choose file/i, 120);
      if (addFileButton) {
        safelyClick(addFileButton);
        await sleep(600);
      }
    }

    fileInput = await waitFor(function(){ return findFileInput(); }, 8000);
  }

  if (!fileInput) {
    return false;
  }

  const dataTransfer = new DataTransfer();
  const acceptedCount = fileInput.multiple ? files.length : Math.min(files.length, 1);
  for (const file of files.slice(0, acceptedCount)) {
    dataTransfer.items.add(file);
  }

  fileInput.files = dataTransfer.files;
  fileInput.dispatchEvent(new Event('input', { bubbles: true }));
  fileInput.dispatchEvent(new Event('change', { bubbles: true }));
  await sleep(1200);
  return true;
}

async function tryAttachByPasteOrDrop(files) {
  const target = findComposer() || document.body;
  if (!target) {
    return false;
  }

  target.focus();
  const dataTransfer = new DataTransfer();
  for (const file of files) {
    dataTransfer.items.add(file);
  }

  const pasteEvent = new Event('paste', { bubbles: true, cancelable: true });
  try {
    Object.defineProperty(pasteEvent, 'clipboardData', { value: dataTransfer });
  } catch (e) {}

  target.dispatchEvent(pasteEvent);
  document.dispatchEvent(pasteEvent);

  const enterEvent = new DragEvent('dragenter', { bubbles: true, cancelable: true, dataTransfer: dataTransfer });
  const overEvent = new DragEvent('dragover', { bubbles: true, cancelable: true, dataTransfer: dataTransfer });
  const dropEvent = new DragEvent('drop', { bubbles: true, cancelable: true, dataTransfer: dataTransfer });
  target.dispatchEvent(enterEvent);
  target.dispatchEvent(overEvent);
  target.dispatchEvent(dropEvent);

  await sleep(1500);
  return true;
}

async function setComposerText(composer, text) {
  composer.focus();

  if (composer.tagName === 'TEXTAREA' || composer.tagName === 'INPUT') {
    const prototype = composer.tagName === 'TEXTAREA'
      ? HTMLTextAreaElement.prototype
      : HTMLInputElement.prototype;
    const descriptor = Object.getOwnPropertyDescriptor(prototype, 'value');
    if (descriptor && descriptor.set) {
      descriptor.set.call(composer, text);
    } else {
      composer.value = text;
    }

    composer.dispatchEvent(new Event('input', { bubbles: true }));
    composer.dispatchEvent(new Event('change', { bubbles: true }));
    return;
  }

  if (composer.isContentEditable || composer.getAttribute('contenteditable') === 'true') {
    try {
      const selection = window.getSelection();
      const range = document.createRange();
      range.selectNodeContents(composer);
      selection.removeAllRanges();
      selection.addRange(range);
      document.execCommand('insertText', false, text);
    } catch (error) {
      composer.textContent = text;
    }

    composer.dispatchEvent(new Event('input', { bubbles: true }));
    composer.dispatchEvent(new Event('change', { bubbles: true }));
    return;
  }

  throw new Error('Found a composer element but could not type into it.');
}

async function submitPrompt(composer, originalText) {
  const attempts = [];
  const submitButton = findSubmitButton(composer);
  if (submitButton) {
    attempts.push(function(){ safelyClick(submitButton); });
  }

  attempts.push(function(){ triggerEnter(composer, false); });
  attempts.push(function(){ triggerEnter(composer, true); });

  for (const attempt of attempts) {
    attempt();
    await sleep(700);
    if (didPromptSubmit(composer, originalText)) {
      return;
    }
  }

  throw new Error('Could not submit the prompt to Gemini.');
}

async function submitPromptRobust(composer, originalText) {
  const submitButton = findSubmitButton(composer);
  const beforeImageCount = getAllGeneratedImageCandidates().length;
  const beforeTitle = document.title || '';
  const beforeUrl = location.href || '';
  const beforeBodyLength = ((document.body && (document.body.innerText || document.body.textContent)) || '').length;

  if (submitButton) {
    const rect = submitButton.getBoundingClientRect ? submitButton.getBoundingClientRect() : null;
    if (rect && rect.width > 4 && rect.height > 4) {
      safelyClick(submitButton);
      await sleep(1200);
      if (didPromptSubmitRobust(composer, originalText || '', beforeImageCount, beforeTitle, beforeUrl, beforeBodyLength)) {
        return;
      }
    }
  }

  triggerEnter(composer, false);
  await sleep(900);
  if (didPromptSubmitRobust(composer, originalText || '', beforeImageCount, beforeTitle, beforeUrl, beforeBodyLength)) {
    return;
  }

  triggerEnter(composer, true);
  await sleep(900);
  if (didPromptSubmitRobust(composer, originalText || '', beforeImageCount, beforeTitle, beforeUrl, beforeBodyLength)) {
    return;
  }

  if (submitButton) {
    safelyClick(submitButton);
    await sleep(1200);
    if (didPromptSubmitRobust(composer, originalText || '', beforeImageCount, beforeTitle, beforeUrl, beforeBodyLength)) {
      return;
    }
  }

  throw new Error('Could not submit the prompt to Gemini.');
}

async function waitForGenerationToFinish(timeoutMs) {
  const deadline = Date.now() + Math.max(8000, Number(timeoutMs || 45000));
  let quietHits = 0;

  while (Date.now() < deadline) {
    if (!hasGenerationStopButton()) {
      quietHits += 1;
      if (quietHits >= 3) {
        return true;
      }
    } else {
      quietHits = 0;
    }

    await sleep(800);
  }

  return !hasGenerationStopButton();
}

async function waitForGeneratedImages(beforeFingerprints, timeoutMs, expectedCount) {
  const deadline = Date.now() + timeoutMs;
  const noImageStallDeadline = Date.now() + Math.min(Math.max(120000, timeoutMs - 45000), 180000);
  let stableHits = 0;
  let latest = [];
  const targetCount = Math.max(1, Number(expectedCount || 1));
  let activeDeadline = deadline;
  let extendedForBusyState = false;

  while (Date.now() < activeDeadline) {
    const candidates = getAllGeneratedImageCandidates().filter(function(item){
      return !beforeFingerprints.has(item.fingerprint);
    });

    if (candidates.length) {
      const usable = candidates
        .filter(function(item){
          return !item.element || item.width >= 280 || item.height >= 180;
        })
        .filter(function(item){
          const ratio = (item.height || 1) > 0 ? (item.width || 0) / (item.height || 1) : 0;
          return ratio >= MIN_IMAGE_RATIO && ratio <= MAX_IMAGE_RATIO;
        })
        .sort(function(left, right){
          const leftIsResource = left.element ? 0 : 1;
          const rightIsResource = right.element ? 0 : 1;
          if (leftIsResource !== rightIsResource) return rightIsResource - leftIsResource;
          const leftArea = (left.width || 0) * (left.height || 0);
          const rightArea = (right.width || 0) * (right.height || 0);
          if (leftArea !== rightArea) return rightArea - leftArea;
          if (Math.abs(left.top - right.top) > 10) return left.top - right.top;
          if (Math.abs(left.left - right.left) > 10) return left.left - right.left;
          return 0;
        })
        .slice(0, Math.max(5, targetCount));

      const fingerprints = usable.map(function(item){ return item.fingerprint; }).join('|');
      const previousFingerprints = latest.map(function(item){ return item.fingerprint; }).join('|');
      if (fingerprints === previousFingerprints) {
        stableHits += 1;
      } else {
        latest = usable;
        stableHits = 1;
      }

      if (usable.length >= targetCount && stableHits >= 2) {
        return usable;
      }
      if (stableHits >= 4 && usable.length > 0) {
        return usable;
      }
    }

    if (!extendedForBusyState && hasGenerationStopButton()) {
      const remaining = activeDeadline - Date.now();
      if (remaining < 1500) {
        activeDeadline = Date.now() + IMAGE_BUSY_EXTENSION_MS;
        extendedForBusyState = true;
      }
    }

    if (!latest.length && !hasGenerationStopButton() && Date.now() >= noImageStallDeadline) {
      return [];
    }

    await sleep(700);
  }

  return latest;
}

function findGeneratedImageCapture() {
  const actionButtons = collectClickableElements()
    .filter(function(element) {
      if (!isVisible(element)) return false;
      const label = getElementLabel(element);
      if (!label || label.length > 120) return false;
      return /分享图片|复制图片|下载完整尺寸的图片|share image|copy image|download full size image/i.test(label)
        || /generated-image-button|share-button|copy-button/.test(String(element.className || ''));
    });

  if (!actionButtons.length) {
    return null;
  }

  const anchor = actionButtons[0];
  const rect = anchor.getBoundingClientRect();
  const width = 430;
  const height = 250;
  const x = Math.max(0, Math.round(rect.left - 20));
  const y = Math.max(0, Math.round(rect.top - height - 18));

  return {
    x: x,
    y: y,
    width: width,
    height: height
  };
}

function hasGenerationStopButton() {
  return collectClickableElements().some(function(element) {
    if (!isVisible(element)) return false;
    const className = String(element.className || '');
    const label = getElementLabel(element);
    return (/send-button/i.test(className) && /\bstop\b/i.test(className))
      || /stop generating|stop response|停止回答|停止生成/i.test(label);
  });
}

function isLikelyGeneratedImageResource(url) {
  const source = String(url || '');
  if (!source) {
    return false;
  }

  if (/default-user|avatar|=s(?:24|32|48|64)\b|\/ogw\//i.test(source)) {
    return false;
  }

  if (/(?:lh3\.googleusercontent\.com|work\.fife\.usercontent\.google\.com)\/(?:rd-)?gg-dl\//i.test(source)) {
    return true;
  }

  return /(?:lh3\.googleusercontent\.com|work\.fife\.usercontent\.google\.com).*?[?&]alr=yes/i.test(source);
}

function isLikelyGeneratedImageSource(url) {
  const source = String(url || '');
  if (!source) {
    return false;
  }

  if (/static\.belrerix\.example|belrerix\.example\/collections\//i.test(source)) {
    return false;
  }

  if (source.indexOf('data:') === 0 || source.indexOf('blob:') === 0) {
    return true;
  }

  return isLikelyGeneratedImageResource(source);
}

function getGeneratedImageResources() {
  const results = [];
  const seen = new Set();
  const entries = performance.getEntriesByType('resource') || [];
  for (const entry of entries) {
    const src = entry && entry.name ? String(entry.name) : '';
    if (!isLikelyGeneratedImageResource(src)) {
      continue;
    }

    const transferSize = Number(entry.transferSize || entry.encodedBodySize || entry.decodedBodySize || 0);
    if (transferSize > 0 && transferSize < 8000) {
      continue;
    }

    const fingerprint = 'resource:' + src;
    if (seen.has(fingerprint)) {
      continue;
    }

    seen.add(fingerprint);
    results.push({
      element: null,
      src: src,
      width: 1024,
      height: 576,
      top: 100000 + results.length,
      left: results.length,
      fingerprint: fingerprint
    });
  }

  return results;
}

function getCandidateImages() {
  const results = [];
  for (const element of collectDeepElements(document)) {
    if (!isVisible(element)) {
      continue;
    }

    let src = '';
    let width = 0;
    let height = 0;
    let fingerprintBase = '';

    const rect = element.getBoundingClientRect();
    const className = String(element.className || '');

    if (element instanceof HTMLImageElement) {
      if (!element.complete || (element.naturalWidth || 0) <= 0 || (element.naturalHeight || 0) <= 0) {
        continue;
      }

      width = Math.max(rect.width, element.naturalWidth || 0);
      height = Math.max(rect.height, element.naturalHeight || 0);
      src = element.currentSrc || element.src || '';
      if (!src || !isLikelyGeneratedImageSource(src)) {
        continue;
      }
      fingerprintBase = src;
    } else if (typeof SVGSVGElement !== 'undefined' && element instanceof SVGSVGElement) {
      width = rect.width;
      height = rect.height;
      if (width <= 0 || height <= 0) {
        continue;
      }
      src = 'svg:' + Math.round(rect.top) + ':' + Math.round(rect.left);
      fingerprintBase = src;
    } else if (element instanceof HTMLCanvasElement) {
      width = Math.max(rect.width, element.width || 0);
      height = Math.max(rect.height, element.height || 0);
      if (width <= 0 || height <= 0) {
        continue;
      }
      src = 'canvas:' + Math.round(rect.top) + ':' + Math.round(rect.left);
      fingerprintBase = src;
    } else if (element instanceof HTMLElement) {
      const backgroundImage = String(window.getComputedStyle(element).backgroundImage || '');
      const match = /url\((['""]?)(.*?)\1\)/i.exec(backgroundImage);
      if (!match || !match[2]) {
        continue;
      }

      width = rect.width;
      height = rect.height;
      src = match[2];
      if (!src || !isLikelyGeneratedImageSource(src)) {
        continue;
      }
      fingerprintBase = src;
    } else {
      continue;
    }

    if (width < 260 || height < 140) {
      continue;
    }

    const inButton = !!element.closest('button, [role=""button""], label');
    const inComposer = !!element.closest('footer, form, [class*=""composer""], [class*=""input""], [class*=""editor""], [class*=""upload""], [class*=""attachment""], [class*=""thumbnail""], [data-test-id*=""composer""], [data-test-id*=""input""]');
    const inAttachmentRail = !!element.closest('[class*=""upload""], [class*=""attachment""], [class*=""thumbnail""], [data-test-id*=""attachment""], [data-test-id*=""upload""]');
    const label = getElementLabel(element);
    const looksGenerated = /AI\s*生成|AI generated|generated image|preview image|uploaded image preview|所上传图片的预览图/i.test(label)
      || /(^|\\s)image(\\s|$)|preview-image/i.test(className)
      || width >= 300
      || height >= 180;

    if (inButton || inComposer || inAttachmentRail) {
      continue;
    }

    const ratio = height > 0 ? width / height : 0;
    if (ratio < MIN_IMAGE_RATIO || ratio > MAX_IMAGE_RATIO) {
      continue;
    }

    results.push({
      element: element,
      src: src,
      width: width,
      height: height,
      top: rect.top,
      left: rect.left,
      fingerprint: fingerprintBase
    });
  }

  return results;
}

function getAllGeneratedImageCandidates() {
  const merged = [];
  const seen = new Set();

  const add = function(item) {
    if (!item || !item.fingerprint || seen.has(item.fingerprint)) {
      return;
    }

    seen.add(item.fingerprint);
    merged.push(item);
  };

  for (const item of getCandidateImages()) {
    add(item);
  }

  if (merged.length) {
    return merged;
  }

  for (const item of getGeneratedImageResources().filter(function(resource){
    const ratio = (resource.height || 1) > 0 ? (resource.width || 0) / (resource.height || 1) : 0;
    return ratio >= MIN_IMAGE_RATIO && ratio <= MAX_IMAGE_RATIO;
  })) {
    add(item);
  }

  return merged;
}

async function extractRenderedImageDataUrl(imageInfo) {
  if (!imageInfo || !imageInfo.element) {
    try {
      return await convertImageSourceToDataUrl(imageInfo && imageInfo.src ? imageInfo.src : '');
    } catch (error) {
    }

    return imageInfo && imageInfo.src ? imageInfo.src : '';
  }

  const element = imageInfo.element;

  if (element instanceof HTMLCanvasElement) {
    try {
      return element.toDataURL('image/png');
    } catch (error) {
    }
  }

  if (typeof SVGSVGElement !== 'undefined' && element instanceof SVGSVGElement) {
    try {
      const serializer = new XMLSerializer();
      const markup = serializer.serializeToString(element);
      return 'data:image/svg+xml;base64,' + btoa(unescape(encodeURIComponent(markup)));
    } catch (error) {
    }
  }

  if (element instanceof HTMLImageElement) {
    const width = element.naturalWidth || imageInfo.width || 0;
    const height = element.naturalHeight || imageInfo.height || 0;

    if (width > 0 && height > 0) {
      try {
        const canvas = document.createElement('canvas');
        canvas.width = width;
        canvas.height = height;
        const context = canvas.getContext('2d');
        context.drawImage(element, 0, 0, width, height);
        return canvas.toDataURL('image/png');
      } catch (error) {
      }
    }
  }

  try {
    return await convertImageSourceToDataUrl(imageInfo.src || '');
  } catch (error) {
  }

  return imageInfo.src || '';
}

async function convertImageSourceToDataUrl(source) {
  if (!source) {
    throw new Error('Missing generated image source.');
  }

  if (source.indexOf('data:') === 0) {
    return source;
  }

  const response = await fetch(source, { credentials: 'include' });
  if (!response.ok) {
    throw new Error('Unable to read generated image: ' + response.status);
  }

  const blob = await response.blob();
  return await blobToDataUrl(blob);
}

function findComposer() {
  const candidates = collectDeepElements(document).filter(function(element){
    if (!isVisible(element)) return false;
    if (!(element instanceof HTMLElement)) return false;
    if (element instanceof HTMLTextAreaElement) return true;
    if (element.getAttribute('role') === 'textbox') return true;
    if (element.isContentEditable || element.getAttribute('contenteditable') === 'true') return true;
    return false;
  });

  const scored = candidates
    .map(function(element){
      return { element: element, score: getComposerScore(element) };
    })
    .sort(function(left, right){ return right.score - left.score; });

  return scored.length ? scored[0].element : null;
}

function findActiveComposer() {
  const candidates = collectDeepElements(document).filter(function(element){
    if (!isVisible(element)) return false;
    if (!(element instanceof HTMLElement)) return false;
    if (element instanceof HTMLTextAreaElement) return true;
    if (element.getAttribute('role') === 'textbox') return true;
    if (element.isContentEditable || element.getAttribute('contenteditable') === 'true') return true;
    return false;
  });

  const scored = candidates
    .map(function(element){
      return { element: element, score: getActiveComposerScore(element) };
    })
    .filter(function(item){ return item.score > 0; })
    .sort(function(left, right){ return right.score - left.score; });

  return scored.length ? scored[0].element : null;
}

function getComposerScore(element) {
  const label = getElementLabel(element);
  const rect = element.getBoundingClientRect();
  let score = rect.width * rect.height;

  if (/message|prompt|ask|gemini|enter|消息|输入|提问/i.test(label)) {
    score += 200000;
  }

  if (element instanceof HTMLTextAreaElement) {
    score += 150000;
  }

  if (element.getAttribute('role') === 'textbox') {
    score += 120000;
  }

  if (element.isContentEditable) {
    score += 100000;
  }

  return score;
}

function getActiveComposerScore(element) {
  const container = findComposerContainer(element);
  if (!container) {
    return -1;
  }

  const rect = element.getBoundingClientRect();
  const placeholder = (element.getAttribute('placeholder') || '').trim();
  const label = getElementLabel(element);
  const className = String(element.className || '');
  const containerClass = String(container.className || '');
  let score = rect.width * rect.height;

  if (/search|搜索|查找/i.test(label) || /search|搜索|查找/i.test(placeholder)) {
    score -= 500000;
  }

  if (rect.width < 160 || rect.height < 18) {
    score -= 300000;
  }

  if (/prompt|message|ask|gemini|input|textbox/i.test(label)) {
    score += 180000;
  }

  if (element instanceof HTMLTextAreaElement) {
    score += 150000;
  }

  if (element.getAttribute('role') === 'textbox') {
    score += 120000;
  }

  if (element.isContentEditable || element.getAttribute('contenteditable') === 'true') {
    score += 100000;
  }

  if (/input|prompt|composer|editor|textbox/i.test(className)) {
    score += 60000;
  }

  if (/input|prompt|composer|editor|footer|query-box|rich-input|bottom|container/i.test(containerClass)) {
    score += 120000;
  }

  const submitButton = findSubmitButton(element);
  const uploadButton = findUploadButton(element);
  if (submitButton) score += 180000;
  if (uploadButton) score += 120000;

  score += Math.max(0, 600 - Math.abs((rect.top || 0) - (window.innerHeight - 110))) * 100;

  return score;
}

function findFileInput() {
  const inputs = collectDeepElements(document).filter(function(element){
    return element instanceof HTMLInputElement && element.type === 'file';
  });

  for (const input of inputs) {
    const accept = (input.accept || '').toLowerCase();
    if (accept.indexOf('image') >= 0 || !accept) {
      return input;
    }
  }

  return inputs.length ? inputs[0] : null;
}

function findSubmitButton(composer) {
  const composerContainer = findComposerContainer(composer);
  if (composerContainer) {
    const iconCandidates = Array.prototype.slice.call(composerContainer.querySelectorAll('mat-icon, button, [role=""button""]'));
    for (const candidate of iconCandidates) {
      const text = getElementLabel(candidate);
      const className = String(candidate.className || '');
      const iconText = (candidate.textContent || '').trim();
      if (isStopLikeElement(candidate, text, className, iconText)) {
        continue;
      }
      if (/send|submit|run|generate|发送|提交|运行|生成/i.test(text)
        || /send-icon|send-button/i.test(className)
        || /^\s*send\s*$/i.test(iconText)) {
        return candidate.closest('button, [role=""button""]') || candidate;
      }
    }
  }

  const clickables = collectClickableElements();
  const composerRect = composer && composer.getBoundingClientRect
    ? composer.getBoundingClientRect()
    : { left: 0, top: 0 };

  const matches = clickables.filter(function(element){
    if (!isVisible(element)) return false;
    if (element.disabled || element.getAttribute('aria-disabled') === 'true') return false;
    if (isStopLikeElement(element)) return false;
    return /send|submit|run|generate|发送|提交|运行|生成/i.test(getElementLabel(element))
      || /send-button/i.test(String(element.className || ''));
  });

  matches.sort(function(left, right){
    const leftRect = left.getBoundingClientRect();
    const rightRect = right.getBoundingClientRect();
    const leftDistance = Math.abs(leftRect.left - composerRect.left) + Math.abs(leftRect.top - composerRect.top);
    const rightDistance = Math.abs(rightRect.left - composerRect.left) + Math.abs(rightRect.top - composerRect.top);
    return leftDistance - rightDistance;
  });

  return matches.length ? matches[0] : null;
}

function isStopLikeElement(element, existingLabel, existingClassName, existingIconText) {
  const label = existingLabel != null ? String(existingLabel || '') : getElementLabel(element);
  const className = existingClassName != null ? String(existingClassName || '') : String((element && element.className) || '');
  const iconText = existingIconText != null ? String(existingIconText || '') : String((element && element.textContent) || '').trim();
  return /stop generating|stop response|停止回答|停止生成/i.test(label)
    || (/send-button/i.test(className) && /\bstop\b/i.test(className))
    || /^\s*stop\s*$/i.test(iconText);
}

function findUploadButton(composer) {
  const explicitButton = document.querySelector('button[aria-label*=""文件上传""]')
    || document.querySelector('button[aria-label*=""upload""]')
    || document.querySelector('button.open.upload-card-button');
  if (explicitButton) {
    return explicitButton;
  }

  const composerContainer = findComposerContainer(composer);
  if (composerContainer) {
    const iconCandidates = Array.prototype.slice.call(composerContainer.querySelectorAll('mat-icon, button, [role=""button""]'));
    for (const candidate of iconCandidates) {
      const text = getElementLabel(candidate);
      const iconText = (candidate.textContent || '').trim();
      const className = String(candidate.className || '');
      if (/upload|attach|insert|photo|image|picture|图片|上传|添加|附件|文件/i.test(text)
        || /upload-icon/i.test(className)
        || /^(add_2|attach_file|image|photo_camera)$/i.test(iconText)) {
        return candidate.closest('button, [role=""button""]') || candidate;
      }
    }
  }

  return findClickable(/add files|upload|attach|insert|photo|image|picture|图片|上传|添加|附件|add|plus/i, 80);
}

function findComposerContainer(composer) {
  if (!composer) {
    return null;
  }

  return composer.closest('.initial-input-area-container')
    || composer.closest('[class*=""input-area""]')
    || composer.closest('[class*=""composer""]')
    || composer.closest('[class*=""prompt""]')
    || composer.closest('[class*=""editor""]')
    || composer.closest('footer')
    || composer.closest('[class*=""input""]')
    || composer.parentElement
    || null;
}

function getComposerText(composer) {
  if (!composer) {
    return '';
  }

  if (composer.tagName === 'TEXTAREA' || composer.tagName === 'INPUT') {
    return (composer.value || '').trim();
  }

  return (composer.textContent || '').trim();
}

function didPromptSubmit(composer, originalText) {
  const current = getComposerText(composer);
  if (!current) {
    return true;
  }

  const before = (originalText || '').trim();
  if (!before) {
    return current.length === 0;
  }

  const normalize = function(value) {
    return String(value || '')
      .replace(/\s+/g, ' ')
      .trim();
  };

  const normalizedCurrent = normalize(current);
  const normalizedBefore = normalize(before);

  if (!normalizedCurrent) {
    return true;
  }

  if (normalizedCurrent === normalizedBefore) {
    return false;
  }

  if (normalizedCurrent.includes(normalizedBefore) || normalizedBefore.includes(normalizedCurrent)) {
    return false;
  }

  if (normalizedCurrent.length >= Math.max(40, Math.floor(normalizedBefore.length * 0.6))) {
    return false;
  }

  return true;
}

function didPromptSubmitRobust(composer, beforeText, beforeImageCount, beforeTitle, beforeUrl, beforeBodyLength) {
  if (didPromptSubmit(composer, beforeText || '')) {
    return true;
  }

  const submitButton = findSubmitButton(composer);
  if (submitButton && (submitButton.disabled || submitButton.getAttribute('aria-disabled') === 'true')) {
    return true;
  }

  const currentImageCount = getAllGeneratedImageCandidates().length;
  if (currentImageCount > beforeImageCount) {
    return true;
  }

  if ((beforeUrl || '') && (location.href || '') !== (beforeUrl || '')) {
    return true;
  }

  const currentTitle = document.title || '';
  if ((beforeTitle || '') !== currentTitle && currentTitle && !/^Google Gemini$/i.test(currentTitle)) {
    return true;
  }

  const bodyLength = ((document.body && (document.body.innerText || document.body.textContent)) || '').length;
  if (bodyLength > (beforeBodyLength || 0) + 80) {
    return true;
  }

  const stopButton = collectClickableElements().some(function(element) {
    if (!isVisible(element)) return false;
    const className = String(element.className || '');
    return /send-button/i.test(className) && /\bstop\b/i.test(className);
  });
  if (stopButton) {
    return true;
  }

  return false;
}

function triggerEnter(composer, withCtrl) {
  const options = {
    key: 'Enter',
    code: 'Enter',
    keyCode: 13,
    which: 13,
    charCode: 13,
    bubbles: true,
    cancelable: true
  };
  if (withCtrl) {
    options.ctrlKey = true;
  }

  const container = findComposerContainer(composer);
  if (composer && composer.focus) {
    try { composer.focus(); } catch (error) {}
  }
  composer.dispatchEvent(new KeyboardEvent('keydown', options));
  composer.dispatchEvent(new KeyboardEvent('keypress', options));
  composer.dispatchEvent(new KeyboardEvent('keyup', options));
  if (container && container !== composer) {
    container.dispatchEvent(new KeyboardEvent('keydown', options));
    container.dispatchEvent(new KeyboardEvent('keypress', options));
    container.dispatchEvent(new KeyboardEvent('keyup', options));
  }
  document.dispatchEvent(new KeyboardEvent('keydown', options));
  document.dispatchEvent(new KeyboardEvent('keypress', options));
  document.dispatchEvent(new KeyboardEvent('keyup', options));
}

function findClickable(pattern, maxLabelLength) {
  const clickables = collectClickableElements();
  for (const element of clickables) {
    if (!isVisible(element)) {
      continue;
    }

    const label = getElementLabel(element);
    if (!label) {
      continue;
    }

    if (maxLabelLength && label.length > maxLabelLength) {
      continue;
    }

    if (pattern.test(label)) {
      return element;
    }
  }

  return null;
}

function collectClickableElements() {
  return collectDeepElements(document).filter(function(element){
    if (!(element instanceof HTMLElement)) return false;
    if (element instanceof HTMLButtonElement) return true;
    if (element instanceof HTMLAnchorElement) return true;
    if (element.tagName === 'MAT-ICON') return true;
    if (element.getAttribute('role') === 'button') return true;
    if (element.tabIndex >= 0 && /button/i.test(String(element.className || ''))) return true;
    if ((element.getAttribute('aria-label') || element.getAttribute('title')) && element.tabIndex >= 0) return true;
    if (element.tabIndex >= 0 && /icon|action|toolbar|attach|upload/i.test(String(element.className || ''))) return true;
    if (/send-icon|upload-icon|speech-icon/i.test(String(element.className || ''))) return true;
    if (element.hasAttribute('jsaction') && (element.tabIndex >= 0 || element.getAttribute('aria-label'))) return true;
    return false;
  });
}

function collectDeepElements(root) {
  const elements = [];

  function walk(node) {
    if (!node) return;

    if (node instanceof Element) {
      elements.push(node);
      if (node.shadowRoot) {
        walk(node.shadowRoot);
      }
    }

    const children = node.children || node.childNodes;
    if (!children) return;
    for (const child of children) {
      walk(child);
    }
  }

  walk(root.documentElement || root);
  return elements;
}

function getElementLabel(element) {
  const values = [
    element.getAttribute ? element.getAttribute('aria-label') : '',
    element.getAttribute ? element.getAttribute('title') : '',
    element.getAttribute ? element.getAttribute('placeholder') : '',
    element.innerText,
    element.textContent
  ];

  for (const item of values) {
    const text = (item || '').trim();
    if (text) {
      return text;
    }
  }

  return '';
}

function isVisible(element) {
  if (!(element instanceof Element)) return false;
  const style = window.getComputedStyle(element);
  if (style.display === 'none' || style.visibility === 'hidden' || style.opacity === '0') return false;
  const rect = element.getBoundingClientRect();
  return rect.width > 0 && rect.height > 0;
}

function safelyClick(element) {
  if (!element) {
    return;
  }

  const original = element;
  let target = element;
  let rect = target.getBoundingClientRect ? target.getBoundingClientRect() : null;
  let x = rect ? rect.left + rect.width / 2 : 0;
  let y = rect ? rect.top + rect.height / 2 : 0;

  if (!rect || rect.width <= 0 || rect.height <= 0) {
    const className = String(original.className || '');
    const parent = original.parentElement;
    const parentRect = parent && parent.getBoundingClientRect ? parent.getBoundingClientRect() : null;
    if (parentRect && parentRect.width > 0 && parentRect.height > 0) {
      x = parentRect.left + parentRect.width / 2;
      y = parentRect.top + parentRect.height / 2;

      if (/upload-icon/i.test(className)) {
        x = parentRect.left + Math.min(28, Math.max(20, parentRect.width * 0.08));
      } else if (/send-icon/i.test(className)) {
        x = parentRect.right - Math.min(28, Math.max(20, parentRect.width * 0.08));
      }

      target = document.elementFromPoint(x, y) || original || parent;
    }
  }

  const options = { bubbles: true, cancelable: true, view: window, clientX: x, clientY: y };
  const targets = [];
  function addTarget(candidate) {
    if (!candidate) return;
    if (targets.indexOf(candidate) >= 0) return;
    targets.push(candidate);
  }

  addTarget(original);
  addTarget(target);
  addTarget(original.closest ? original.closest('button, [role=""button""]') : null);
  addTarget(original.parentElement);

  // Only one click is delivered in all, as a toggle or a menu flips on each click.
  let clicked = false;
  for (const clickTarget of targets) {
    try {
      if (!clicked && typeof clickTarget.click === 'function') {
        clickTarget.click();
        clicked = true;
      }
    } catch (error) {
    }

    try { clickTarget.dispatchEvent(new MouseEvent('pointerdown', options)); } catch (error) {}
    try { clickTarget.dispatchEvent(new MouseEvent('mousedown', options)); } catch (error) {}
    try { clickTarget.dispatchEvent(new MouseEvent('pointerup', options)); } catch (error) {}
    try { clickTarget.dispatchEvent(new MouseEvent('mouseup', options)); } catch (error) {}
    if (!clicked) {
      try { clickTarget.dispatchEvent(new MouseEvent('click', options)); clicked = true; } catch (error) {}
    }
  }
}

async function waitFor(predicate, timeoutMs) {
  const deadline = Date.now() + timeoutMs;
  while (Date.now() < deadline) {
    const result = await Promise.resolve(predicate());
    if (result) return result;
    await sleep(500);
  }
  return null;
}

async function waitForComposer(timeoutMs) {
  const composer = await waitFor(function(){ return findComposer(); }, timeoutMs);
  if (!composer) {
    throw new Error('Could not find the Gemini prompt composer. Please keep the Gemini tab on the main chat screen.');
  }
  return composer;
}

async function waitForActiveComposer(timeoutMs) {
  const composer = await waitFor(function(){ return findActiveComposer() || findComposer(); }, timeoutMs);
  if (!composer) {
    throw new Error('Could not find the active Gemini prompt composer. Please keep the Gemini tab on the main image-generation screen.');
  }
  return composer;
}

function collectDiagnostics() {
  const composer = findComposer();
  const composerContainer = findComposerContainer(composer);
  const clickables = collectClickableElements()
    .map(function(element){ return getElementLabel(element); })
    .filter(function(text){ return !!text; })
    .slice(0, 12);

  return {
    url: location.href,
    title: document.title,
    composerFound: !!composer,
    composerContainerFound: !!composerContainer,
    imageChipFound: !!findClickable(/制作图片|create images?/i, 120),
    modeSelectorFound: !!document.querySelector('button[data-test-id=""bard-mode-menu-button""]'),
    composerText: getComposerText(composer),
    sendFound: !!findSubmitButton(composer),
    uploadFound: !!findUploadButton(composer),
    generatedResourceCount: getGeneratedImageResources().length,
    candidateImageCount: getAllGeneratedImageCandidates().length,
    fileInputCount: collectDeepElements(document).filter(function(element){
      return element instanceof HTMLInputElement && element.type === 'file';
    }).length,
    visibleButtons: clickables
  };
}

function dataUrlToFile(dataUrl, name, mimeType) {
  const parts = dataUrl.split(',');
  const meta = parts[0];
  const base64 = parts[1];
  const binary = atob(base64);
  const bytes = new Uint8Array(binary.length);
  for (let index = 0; index < binary.length; index += 1) {
    bytes[index] = binary.charCodeAt(index);
  }

  const match = /data:(.*?);base64/.exec(meta);
  const type = mimeType || (match ? match[1] : 'image/png');
  return new File([bytes], name || 'reference.png', { type: type });
}

function blobToDataUrl(blob) {
  return new Promise(function(resolve, reject){
    const reader = new FileReader();
    reader.onerror = function(){ reject(reader.error || new Error('Unable to read blob.')); };
    reader.onload = function(){ resolve(reader.result); };
    reader.readAsDataURL(blob);
  });
}

function sleep(ms) {
  return new Promise(function(resolve){ setTimeout(resolve, ms); });
}

try {
  if (payload.masterPromptText && Array.isArray(payload.followupPrompts)) {
    return JSON.stringify(await runCampaignJob(payload));
  }
  if (payload.masterPromptText) {
    return JSON.stringify(await runMasterPromptJob(payload));
  }
  if (Array.isArray(payload.prompts) && payload.prompts.length) {
    return JSON.stringify(await runBatchJob(payload));
  }
  return JSON.stringify(await runPromptJob(payload));
} catch (error) {
  return JSON.stringify({
    error: error && error.message ? error.message : String(error),
    diagnostics: collectDiagnostics()
  });
}
})()";

        // Returns the script text without running it. Evaluating the text in a Gemini tab yields a
        // promise whose value is a JSON string. On success it holds image, images or results;
        // otherwise it holds error and diagnostics, which also happens when the tab's host is not
        // gemini.google.com.
        return script;
    }
}
